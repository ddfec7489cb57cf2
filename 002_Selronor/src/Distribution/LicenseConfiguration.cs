/*
 * Holds the fixed licensing settings as compile-time constants: the service endpoint, a key
 * identifier, and a base64 value named Modulus.
 */
using System.Web.Script.Serialization;

namespace Selronor.Distribution
{
    internal static class LicenseConfiguration
    {
        /// <summary>
        /// The trailing slash suggests that callers add relative paths to this base.
        /// </summary>
        public const string Endpoint = "https://manage.licensing.example/selronor/shop/";
        /// <summary>
        /// It identifies which key the Modulus constant belongs to.
        /// </summary>
        public const string KeyId = "demo-70633948d5b79ace";
        /// <summary>
        /// The value is stored in base64 form.
        /// </summary>
        public const string Modulus = "4JipRPpN8EuSL+XmTaw5s6kvKCJ1eDsoajVQH4NgnoSCHitDMSpDzQQGLK+p419KIpBV/aivie2pe3kpxGTkMNJfl+ovcTQmVNKFHKYjINg/bp0OF9hXr0NaPMNoCa1yhxamFgHhAzydxwHoksGVvooQt68qXNDMN5p+NOg96Y9JOk0aY1pXLPan17ToNqBTh1OY/2NvgS54M+zj7dZexCTOQZUvF67+aIQ7TsRgeBCdGAE3zKLgNMGKUTiJmO/7Vkx5AfXgi2J72w4syUvngW8D9DzW7M2jNgKGNF2DZ96PrB/pFoQ5MiHO3xNobm4hAoJz+JCu9UsI9WuhWe8L0ixhizol/NBPKrh10FBGuO3d6FFTHLgyLCgSufyfTnd13FmvifbjzSa7rUdpPf4ytFoxp6YLpMLGvDjFwE35J1H73Q7RfNWaby5d1W4iOmInLo4iyG985gp/D/KoCxZ8uG3bSklZEpSmAxdVM4y6Mj5ULNeXZDSmmNDexcpRwzeL";
    }
}
