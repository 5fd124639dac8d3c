/*
 * Response envelope with a code, a data payload and a message; code starts at 1.
 */
namespace SolmeRen.Core.Entity
{
    public class CustomJson<T>
    {
        public CustomJson()
        {
            this.code = 1;
        }

    
        public int code { get; set; }

        public T data { get; set; }

        public string msg { get; set; }
    }
}
