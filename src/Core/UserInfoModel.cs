namespace SolmeRen.Core
{
    /// <summary>
    /// This machine's user: the licence that the server granted, or only the MAC and the first-use
    /// date of a trial.
    /// </summary>
    public class UserInfoModel
    {
        public string Mac { get; set; }
        public string Token { get; set; }
        public int ocrLevel { get; set; }
        public string FirstRunDateTime { get; set; }
        public string licensedTo { get; set; }
        public string serialNumber { get; set; }
    }
}
