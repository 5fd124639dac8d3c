/*
 * Base options shared by converters: the user flag and user info.
 */
namespace SolmeRen.Core.Entity
{
    public class BnOption
    {
        public bool IsUser { get; set; }
        public UserInfoModel UserInfo { get; set; }
    }
}
