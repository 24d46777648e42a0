using System;
using System.Text;
using System.Text.RegularExpressions;

public class Utils
{
    private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static DateTime ConvertFromUnixTime(long seconds)
    {
        return UnixEpoch.AddSeconds(seconds);
    }

    public static long ConvertToUnixTime(DateTime dateTime)
    {
        return (dateTime - UnixEpoch).Ticks / TimeSpan.TicksPerSecond;
    }

    //Table password of a simple scheme; the user password is the password followed by a six-digit pin
    public static void ValidatePasswordWithPIN(string strTablePswd, string strUserPswd, string strPins, ref int isValid, ref string strError)
    {
        isValid = 0;
        try
        {
            strError = "";
            string strTablePassword = "";
            string strInputPassword = "";

            CVEncryptionHelper.EncryptionHelper objEncrypt = new CVEncryptionHelper.EncryptionHelper();
            if (!objEncrypt.Decrypt(strTablePswd, ref strTablePassword))
            {
                strError = "Could not decrypt Table Password";
                return;
            }
            if (!objEncrypt.Decrypt(strUserPswd, ref strInputPassword))
            {
                strError = "Could not decrypt user Password";
                return;
            }
            if (strInputPassword.Length < 6)
            {
                return;
            }

            string userpin = strInputPassword.Substring(strInputPassword.Length - 6, 6);
            if (Array.IndexOf(strPins.Split(','), userpin) < 0)
            {
                return;
            }

            isValid = (strTablePassword.CompareTo(strInputPassword.Substring(0, strInputPassword.Length - 6)) != 0) ? 0 : 1;
        }
        catch (Exception ex)
        {
            isValid = 0;
            strError = ex.Message;
        }
    }

    //Turns each escape |#<decimal character code>; back into its character
    public static string decodeInvalidXMLChars(string value)
    {
        return Regex.Replace(value, @"\|#(\d+);", m => ((char)Convert.ToInt32(m.Groups[1].Value)).ToString());
    }

    public static string base64Decode(string encodedData)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(encodedData));
    }

    public static void OnException(Exception exception)
    {
        try
        {
            System.Diagnostics.Trace.TraceError(exception.ToString());
        }
        catch (Exception)
        {
        }
    }
}
