/*
 * Holds the signed-in user's credentials, roles and session details in one shared instance reached
 * through Current; only userName, passWord and roles take part in JSON.
 */
using Newtonsoft.Json;

namespace DordaVik.Entity
{
    class LoginUser
    {

        private static LoginUser _loginUser;

        public string userName { get; set; }
        public string passWord { get; set; }
        [JsonIgnore]
        public UserInfo user { get; set; }
        public RoleInfo[] roles { get; set; }

        [JsonIgnore]
        public InterfaceInfo interfaceInfo { get; set; }

        [JsonIgnore]
        public bool hasLogin { get; set; }
        public static LoginUser Current
        {
            get
            {
                if (_loginUser == null) _loginUser = new LoginUser();
                return _loginUser;
            }
        }

    }
}
