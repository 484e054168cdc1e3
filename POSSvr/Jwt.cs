/*
 * Holds a token's claims: name, uid, the exp and tout numbers, privileges and urole. ToString
 * serializes every property to JSON with Json.NET.
 */
using Newtonsoft.Json;

namespace POSSvr
{
    public class Jwt
    {
        public string uname { get; set; }
        public string uid { get; set; }
        public double exp { get; set; }
        public double tout { get; set; }
        /// <summary>
        /// ValidUser exposes these strings as the identity's Claims.
        /// </summary>
        public string[] privileges { get; set; }
        public string urole { get; set; }
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
