/*
 * Serializes a license usage record to one string of thirteen fields joined by the two-character
 * separator ':-', and parses such a string back into a new instance. ToString writes the fields in
 * a fixed order and Parse reads them in that same order, so adding or moving a field means
 * changing both methods together. Times are carried as Unix-time numbers through Utils, and the
 * operation type as the words Install or UnInstall.
 */
using System;
using System.Text;

public class CvLicenseUsage
{
    private const char CCOLON = ':';
    private const char CDASH = '-';
    private const char CSCOLON = ';';

    private const string STR_DASH = ":-";
    private const string STR_INSTALL = "Install";
    private const string STR_UNINSTALL = "UnInstall";


    public string Name = String.Empty;
    public int CId;
    public int LicType;
    public int AppType;
    public CvLicenseUsage_OpType OpType = CvLicenseUsage_OpType.Install;
    /// <summary>
    /// Both date fields start at Unix time 0 converted through Utils, and Parse leaves that value
    /// in place when a time field is not found.
    /// </summary>
    public DateTime tOpTimeUTC = Utils.ConvertFromUnixTime(0);
    public int TokenValue;
    public bool Eval;
    public DateTime tExpiryDateUTC = Utils.ConvertFromUnixTime(0);

    public int RelId;
    public int SimOSID;

    public string Build = String.Empty;
    public int InstallFlag;

    /// <summary>
    /// Example: Name A, CId 5, LicType 2, AppType 1, Install, operation time 100, TokenValue 3,
    /// Eval true, expiry 0, RelId 7, SimOSID 9, Build B and InstallFlag 1 give
    /// A:-5:-2:-1:-Install:-100:-3:-1:-0:-7:-9:-B:-1. Name and Build are appended as they are, so
    /// the format relies on them not containing ':-', because Parse splits at the next occurrence
    /// of it.
    /// </summary>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(Name);
        sb.Append(STR_DASH).Append(CId);
        sb.Append(STR_DASH).Append(LicType);
        sb.Append(STR_DASH).Append(AppType);
        // Any OpType other than Install is written as UnInstall.
        sb.Append(STR_DASH); sb.Append(((OpType == CvLicenseUsage_OpType.Install ? STR_INSTALL : STR_UNINSTALL)));
        sb.Append(STR_DASH).Append((long)Utils.ConvertToUnixTime(tOpTimeUTC));        
        sb.Append(STR_DASH).Append(TokenValue);
        // Eval is written as 1 or 0, and Parse treats any non-zero number as true.
        sb.Append(STR_DASH).Append((Eval ? 1 : 0));
        sb.Append(STR_DASH).Append((long)Utils.ConvertToUnixTime(tExpiryDateUTC));
        sb.Append(STR_DASH).Append(RelId);
        sb.Append(STR_DASH).Append(SimOSID);
        sb.Append(STR_DASH).Append(Build);
        sb.Append(STR_DASH).Append(InstallFlag);

        return sb.ToString();
    }

    /// <summary>
    /// Each field is found by searching for the next ':-' from nStart, taking the text in between,
    /// and moving nStart two characters past the separator. A field is read only when a separator
    /// is found past position 0. Otherwise the field keeps its constructor default and nStart does
    /// not move. Numeric fields go through Convert, which throws FormatException or
    /// OverflowException on text that is not a number or is out of range.
    /// </summary>
    public static CvLicenseUsage Parse(string strLic)
    {
        CvLicenseUsage cvLicense = new CvLicenseUsage();
        int length = 0;
        string val;
        int index = -1;

        int nStart = 0;
        //parse name
        nStart = 0;
        index = strLic.IndexOf(STR_DASH, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.Name = val;
            nStart = index + 2;
        }

        //parse CId
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.CId = Convert.ToInt32(val);
            nStart = index + 2;
        }

        //parse LicType
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.LicType = Convert.ToInt32(val);
            nStart = index + 2;
        }

        //parse AppType
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.AppType = Convert.ToInt32(val);
            nStart = index + 2;
        }

        //parse OpType
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            // Only text equal to UnInstall yields UnInstall; anything else, including Install,
            // yields Install.
            if (val.CompareTo(STR_UNINSTALL) == 0)
            {
                cvLicense.OpType = CvLicenseUsage_OpType.UnInstall;
            }
            else
            {
                cvLicense.OpType = CvLicenseUsage_OpType.Install;
            }
            nStart = index + 2;
        }

        //parse OpTimeUTC
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            // Time fields are read as 64-bit numbers to match the long values ToString writes.
            cvLicense.tOpTimeUTC = Utils.ConvertFromUnixTime(Convert.ToInt64(val));
            nStart = index + 2;
        }

        //parse token value
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.TokenValue = Convert.ToInt32(val);
            nStart = index + 2;
        }

        //parse Eval
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.Eval = Convert.ToInt32(val) == 0 ? false : true;
            nStart = index + 2;
        }

        //parse ExpiryDateUTC
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.tExpiryDateUTC = Utils.ConvertFromUnixTime(Convert.ToInt64(val));
            nStart = index + 2;
        }

        //parse ReleaseId
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.RelId = Convert.ToInt32(val);
            nStart = index + 2;
        }

        //parse SimOSID
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.SimOSID = Convert.ToInt32(val);
            nStart = index + 2;
        }

        //parse Build
        index = strLic.IndexOf(STR_DASH, nStart, StringComparison.Ordinal);
        if (index > 0)
        {
            length = index - nStart;
            val = strLic.Substring(nStart, length);
            cvLicense.Build = val;
            nStart = index + 2;
        }

        // InstallFlag is whatever follows the last separator consumed. TryParse leaves it 0 when
        // that text is empty or not a number, instead of throwing.
        val = strLic.Substring(nStart);
        Int32.TryParse(val, out cvLicense.InstallFlag);

        return cvLicense;
    }
}
