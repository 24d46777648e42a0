public enum CvLicenseUsage_OpType
{
    Install,
    UnInstall
}
