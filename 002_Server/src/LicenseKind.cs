internal enum LicenseKind {
  Off,
  On
}
