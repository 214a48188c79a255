/// <summary>
/// Returns LicenseLimits for a license string and its signature.
/// </summary>
internal interface IConfigurationStore
{
  LicenseLimits GetLicenseLimits(string license, string signature);
}
