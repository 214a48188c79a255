using System.Buffers.Text;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security.DomainServices
{
    /// <summary>
    /// Makes random secrets (tokens, salts, invitation and reset secrets) that can go into a URL.
    /// </summary>
    public class TokenGenerator
    {
        public string Generate() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    }
}
