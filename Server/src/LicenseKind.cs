/// <summary>
/// Two license kinds: trial or full license.
/// </summary>
internal enum LicenseKind {
  Trial,
  License
}
