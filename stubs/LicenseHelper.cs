// Stand-in for CVLicensing, the maker's licensing library, which can't be had here.
// As the stand-in of a licence service it always refuses: it makes no licence, field
// or key, and leaves every ref parameter as it was given.
namespace CVLicensing
{
    public class LicenseHelper
    {
        public const int Refused = 1;

        public int xp_buildAALFld(int licType, int licIssued, int licUsed, int evalDays, int bEval, ref string EncryptedLicense, int csid)
        {
            return Refused;
        }

        public int xp_EncCSLFLD(int csId, int OEMId, int MachID, int isCSEval, int relnum, int evalDays,
                                int expDate, string inEnclic, ref string EncryptedLicense, int csid)
        {
            return Refused;
        }

        public int xp_getAALInfo(string inaalfld, ref int LicTotal, ref int LicUsed)
        {
            return Refused;
        }

        public int xp_getAALInfo2(string cslFld, ref int LicTotal2, ref int LicUsed2, ref int bEval2, ref int oldExpTime2)
        {
            return Refused;
        }

        public int xp_getCSInfoByLicKey(string csLicKey, ref int isEval, ref int isStaicIP, ref int machineID, ref int drMachineId, ref int leasedCSExpTime)
        {
            return Refused;
        }

        public int xp_RetrieveValidateLicKeyInfo(string csLicKey, ref int machineID, ref int drMachineId, ref int newRepMachID,
                                                 ref int csId, ref int OEMId, ref int isCSEval, ref int relnum, ref int keyType,
                                                 ref int rmkc, ref int evalDays, ref int expDate, ref string encLic, ref string licTypeList,
                                                 ref string GUID, ref int commcellFlag)
        {
            return Refused;
        }
    }
}
