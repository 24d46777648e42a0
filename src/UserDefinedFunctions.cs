/*
 * Exposes two SQL Server CLR scalar functions that convert an encrypted password string between
 * two formats through EncryptionHelper. Both take the same path. Null or empty input is returned
 * unchanged, and text with '|#' after its first character is unwrapped first. The helper's result
 * code then decides whether the output is returned or an exception is thrown.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using CVEncryptionHelper;

public class UserDefinedFunctions
{
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static string pswConvertV5ToV3(string v5EncryptedText)
    {
        if (string.IsNullOrEmpty(v5EncryptedText))
        {
            return v5EncryptedText;
        }

        string decryptedPassword = string.Empty;
        int result = 0;
        try
        {
            // When '|#' appears past position 0, the text goes through decodeInvalidXMLChars,
            // loses its first character, and the rest is base64-decoded before conversion.
            if (v5EncryptedText.IndexOf("|#") > 0)
            {
                v5EncryptedText = Utils.base64Decode(Utils.decodeInvalidXMLChars(v5EncryptedText).Substring(1));
            }
            EncryptionHelper encryptionHelper = new EncryptionHelper();
            result = encryptionHelper.ConvertV5ToV3Password(v5EncryptedText, ref decryptedPassword);

            // Any non-zero result code from the helper is treated as failure.
            if (result != 0)
            {
                throw (new ArgumentException("Failed to decrypt password. ErrorCode : " + result.ToString()));
            }
        }
        catch (Exception e)
        {
            // Every exception, including the one thrown above, is rewrapped, so callers get an
            // ArgumentException whose message starts with 'Error: ' and holds the inner
            // exception's full text.
            throw (new ArgumentException("Error: " + e.ToString()));
        }

        return decryptedPassword;
    }

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static string pswConvertV3ToV5(string v3EncryptedText)
    {
        if (string.IsNullOrEmpty(v3EncryptedText))
        {
            return v3EncryptedText;
        }

        string encryptedPassword = string.Empty;
        int result = 0;
        try
        {
            if (v3EncryptedText.IndexOf("|#") > 0)
            {
                v3EncryptedText = Utils.base64Decode(Utils.decodeInvalidXMLChars(v3EncryptedText).Substring(1));
            }
            EncryptionHelper encryptionHelper = new EncryptionHelper();

            result = encryptionHelper.ConvertV3ToV5Password(v3EncryptedText, ref encryptedPassword);
            if (result != 0)
            {
                throw (new ArgumentException("Failed to decrypt password. ErrorCode : " + result.ToString()));
            }
        }
        catch (Exception e)
        {
            throw (new ArgumentException("Error: " + e.ToString()));
        }

        return encryptedPassword;
    }
}
