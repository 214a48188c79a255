using Microsoft.Extensions.Configuration;

/// <summary>
/// Reads the TripleDesCipher key and IV (hex) from the configuration section "Encryption" and sets
/// them when the server starts.
/// </summary>
internal class ConfigurationStore
{
    private readonly IConfiguration _configuration;

    public ConfigurationStore(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public void Apply()
    {
        TripleDesCipher.SetKey(HexDecoder.ToBytes(_configuration["Encryption:Key"]));
        TripleDesCipher.SetIv(HexDecoder.ToBytes(_configuration["Encryption:Iv"]));
    }
}

/// <summary>
/// Verifying a licence key's signature needs the key material in MigrationConstants, which this
/// source leaves empty, so no key verifies and every key is refused.
/// </summary>
internal class DefaultConfigurationStore : IConfigurationStore
{
    public LicenseLimits GetLicenseLimits(string license, string signature) => null!;
}
