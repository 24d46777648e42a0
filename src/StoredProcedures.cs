/*
 * Exposes SQL Server CLR procedures and functions that run inside the server and use the context
 * connection where they query data. They fall into groups: expanding a subtask's XML options into
 * option rows, reading a stored address list and reformatting it, and exporting any query's result
 * to a comma- or tab-separated file. Others decrypt, check and re-encrypt license strings, check
 * passwords stored in several formats, wrap a licensing helper, or perform plain file operations.
 * Most catch their own exceptions and report them through an out or ref error string, a result row
 * or a message on SqlContext.Pipe rather than raising them.
 */
using System;
using System.Data;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using System.Xml;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.IO;

public class StoredProcedures
{

    /// <summary>
    /// Loads the stored XML for one task and subtask, parses only its first node, and hands it to
    /// readNodeChilds. That method inserts one option row for each attribute whose XPath is listed
    /// in the static option table, reusing this connection, so the connection stays open until the
    /// walk finishes.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void GenerateSubTaskOptions(int taskId, int subTaskId)
    {
        using (SqlConnection cn = new SqlConnection("context connection=true"))
        {
            cn.Open();

            using (var cmd = new SqlCommand("SELECT xmlvalue FROM [TM_SubTaskXMLOptions] WHERE " +
                "taskId =  @TASKID and subTaskId =  @SUBTASKID ", cn))
            {
                cmd.Parameters.Add("@TASKID", SqlDbType.Int).Value = taskId;
                cmd.Parameters.Add("@SUBTASKID", SqlDbType.Int).Value = subTaskId;

                XmlReader xmlReader = cmd.ExecuteXmlReader();
                XmlDocument xmlDocument = new XmlDocument();
                XmlNode node = xmlDocument.ReadNode(xmlReader);
                // The reader is closed before the inserts in readNodeChilds run, because the
                // connection cannot execute another command while a reader on it is still open.
                xmlReader.Close();
                
                readNodeChilds(node, "", taskId, subTaskId, cn);
            }

            cn.Close();
        }
    }

    private static void readNodeChilds(XmlNode root, string path, int taskId, int subTaskId, SqlConnection oConn)
    {
        // Text and comment nodes have no Attributes collection, so this check ends the recursion
        // at them; it also stops on a missing node.
        if (root == null || root.Attributes == null)
        {
            return;
        }

        // The top call passes an empty path, and the root element is then always written as
        // options[1]/ whatever its actual name.
        if (path == "")
        {
            path = "options[1]/";
        }
        else
        {
            path = path + root.Name + "[1]/";
        }
        
        foreach(XmlAttribute attr in root.Attributes)
        {
            string xpath = path + "@" + attr.Name;
            string value = attr.Value;

            // INSERT ... SELECT adds a row only when the static table has an entry with this exact
            // XPath, so unknown attributes are skipped without error; several matching entries
            // insert one row each.
            using (var cmd = new SqlCommand("INSERT INTO TM_SubTaskOptions " +
                "SELECT @TASKID, @SUBTASKID, optionId , 0, @VALUE" +
                "  FROM [TM_StaticTaskOption] WHERE  xpath = @XPATH", oConn))
            {
                cmd.Parameters.Add("@TASKID", SqlDbType.Int).Value = taskId;
                cmd.Parameters.Add("@SUBTASKID", SqlDbType.Int).Value = subTaskId;
                cmd.Parameters.Add("@VALUE", SqlDbType.NVarChar).Value = value;
                cmd.Parameters.Add("@XPATH", SqlDbType.NVarChar).Value = xpath;

                // Executes through the pipe so the row-count message goes back to the caller.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }

        }

        foreach(XmlNode node in root.ChildNodes)
        {
            readNodeChilds(node, path, taskId, subTaskId, oConn);
        }
    }

    /// <summary>
    /// Reads one comma-separated address string from a component property and appends each entry to
    /// ipAddress, either as dotted text when bIsStringIP is nonzero or as a 32-bit integer. A
    /// non-empty ipAddress passed in is kept and the new entries follow it. Failures in the query
    /// go to Utils.OnException, and the list is then treated as empty.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void GetLocalIP(ref string ipAddress, int bIsStringIP)
    {
        string strNetworkAddress = string.Empty;
        string strCommand=null;

        try
        {
            strCommand = "SELECT TOP (1) stringVal FROM [CommServ].[dbo].[APP_ComponentProp] where propertyTypeId=2102";
            using (SqlConnection connection = new SqlConnection(@"context connection=true;"))
            {
                using (SqlCommand command = new SqlCommand(strCommand, connection))
                {                    
                    connection.Open();
                    Object result = command.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                    {
                        // as string yields null for a non-string result, which the check below
                        // handles.
                        strNetworkAddress = result as string;
                    }
                    connection.Close();                    
                }
            }
        }
        catch (Exception exception)
        {
            Utils.OnException(exception);
        }

        // Reached only when the property value was not a string; ipAddress is then set to empty,
        // dropping any value passed in.
        if (strNetworkAddress == null)
        {
            strNetworkAddress = string.Empty;
            ipAddress = strNetworkAddress;
            return;
        }

        string[] ipList = strNetworkAddress.Split(',');
        for (int i = 0; i < ipList.Length; i++)
        {
            string strInt = "";
            string[] ips = ipList[i].Split('.');
            int ipCount = ips.Length;

            // Entries that don't split into exactly four parts add an empty item. Convert.ToByte
            // throws for a part that is not a number from 0 to 255, and since this loop is outside
            // the try, that exception leaves the procedure.
            if (ipCount == 4)
            {
                byte[] ip = new byte[ips.Length];
                for (var j = 0; j < ips.Length; j++)
                    ip[j] = Convert.ToByte(ips[j]);
                Int32 ipAddr = (ip[ipCount - 4] << 24) + (ip[ipCount - 3] << 16) + (ip[ipCount - 2] << 8) + ip[ipCount - 1];
                strInt = bIsStringIP != 0 ? ipList[i] : ipAddr.ToString();
            }

            if (String.IsNullOrEmpty(ipAddress))
            {
                ipAddress = strInt;
            }
            else
            {
                ipAddress = ipAddress + "," + strInt;
            }
        }
    }

    /// <summary>
    /// Runs an arbitrary query on the context connection and writes each row to filename through
    /// DelimitedFileWriter with a comma separator, optionally after a header line. Errors are
    /// caught. When provideoutput is set, one result row reports the rows written before any
    /// failure, the file name and the error text, which reads "None" on success because myexception
    /// starts as a placeholder with that message. Without provideoutput the caller gets no sign of
    /// failure.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void WriteResultsToCsvFile(string sqlcmd, string filename, bool includeheaders, bool quoteall, bool provideoutput)
    {
        int rowswritten = 0;
        Exception myexception = new Exception("None");

        try
        {
            using (SqlConnection conn = new SqlConnection(@"context connection=true;"))
            {
                using (SqlCommand cmd = new SqlCommand(sqlcmd, conn))
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // false overwrites any existing file; Encoding.ASCII replaces characters
                        // outside ASCII with '?'.
                        using (TextWriter writer = new StreamWriter(filename, false, System.Text.Encoding.ASCII))
                        {
                            //Write the header line to the file
                            if (includeheaders == true)
                                DelimitedFileWriter.WriteHeadersToStream(writer, reader, ",", quoteall);

                            while (reader.Read())
                            {
                                // The count rises before the write, so a row whose write throws is
                                // still counted.
                                rowswritten++;
                                DelimitedFileWriter.WriteRowToStream(writer, reader, ",", quoteall);
                            }
                            reader.Close();
                            conn.Close();
                            writer.Flush();
                            writer.Close();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            myexception = ex;
        }
        finally
        {
            // Runs on both success and failure, so the report row is sent either way.
            if (provideoutput)
            {
                SqlDataRecord row = new SqlDataRecord(
                new SqlMetaData("RowsWritten", SqlDbType.Int),
                new SqlMetaData("FileName", SqlDbType.NVarChar, 480),
                new SqlMetaData("Errors", SqlDbType.NVarChar, 4000));

                row.SetValue(0, rowswritten);
                row.SetValue(1, filename);
                row.SetValue(2, myexception.Message);
                SqlContext.Pipe.Send(row);
            }
        }
    }

    /// <summary>
    /// Same flow as WriteResultsToCsvFile but with a tab separator and UTF-16 Encoding.Unicode,
    /// which makes StreamWriter write a byte-order mark and keeps non-ASCII text intact.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void WriteResultsToTabFile(string sqlcmd, string filename, bool includeheaders, bool quoteall, bool provideoutput)
    {
        int rowswritten = 0; 
        Exception myexception = new Exception("None");

        try
        {
            using (SqlConnection conn = new SqlConnection(@"context connection=true;"))
            {
                using (SqlCommand cmd = new SqlCommand(sqlcmd, conn))
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        using (TextWriter writer = new StreamWriter(filename, false, System.Text.Encoding.Unicode))
                        {
                            //Write the header line to the file
                            if (includeheaders == true)
                                DelimitedFileWriter.WriteHeadersToStream(writer, reader, "\t", quoteall);

                            while (reader.Read())
                            {
                                rowswritten++;
                                DelimitedFileWriter.WriteRowToStream(writer, reader, "\t", quoteall);
                            }
                            reader.Close();
                            conn.Close();
                            writer.Flush();
                            writer.Close();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            myexception = ex;            
        }
        finally
        {
            if (provideoutput)
            {
                SqlDataRecord row = new SqlDataRecord(
                new SqlMetaData("RowsWritten", SqlDbType.Int),
                new SqlMetaData("FileName", SqlDbType.NVarChar, 480),
                new SqlMetaData("Errors", SqlDbType.NVarChar, 4000));

                row.SetValue(0, rowswritten);
                row.SetValue(1, filename);
                row.SetValue(2, myexception.Message);
                SqlContext.Pipe.Send(row);
            }
        }
    }

    //Validate the License and return valid status and expiry date(Unix timestamp)
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ValidateLicense(string encryptedLicense, out long expireTime, out int isValid, out string strError)
    {
        // Outputs are set first so every early return reports isValid 0 and expireTime 0. A
        // license is valid only when it decrypts and parses and is an Install operation whose time
        // is not in the future. It must also be either an eval license not yet expired, or a
        // non-eval license whose expiry equals the epoch or lies ahead.
        try
        {
            isValid = 0; strError = string.Empty; expireTime = 0;  //initialize
            string strCppwikey = String.Empty;
            // The epoch date is the no-expiry marker for non-eval licenses, the same value
            // ExtendLicUsageExpDate stores when given 0.
            DateTime FromUnixEpoch = Utils.ConvertFromUnixTime(0);   //Epochtime from 1970
            DateTime datetimenow = DateTime.UtcNow;
            CVEncryptionHelper.EncryptionHelper objEncrypt = new CVEncryptionHelper.EncryptionHelper();
            
            //Obtain the decripted license
            bool bDecrypted = objEncrypt.Decrypt(encryptedLicense, ref strCppwikey);
            if(!bDecrypted)
            {
                strError = @"Could not decrypt license";
                return;
            }
            //Parse license
            CvLicenseUsage cvLic_Usage = null;
            cvLic_Usage = CvLicenseUsage.Parse(strCppwikey);
            bool isLicense = false;
            // A null parse result leaves isValid 0, so it ends with the Invalid License message
            // below.
            if (cvLic_Usage != null)
            {
                //License should be issued for installation and time should be ok
                if (cvLic_Usage.OpType == CvLicenseUsage_OpType.Install && cvLic_Usage.tOpTimeUTC <= datetimenow)
                {
                    if (cvLic_Usage.Eval)
                    {
                        //In case of eval, check expiry date
                        isLicense = (cvLic_Usage.tExpiryDateUTC > datetimenow) ? true : false;
                    }
                    else
                    {
                        //For non eval, the license is valid without expiry date or before it
                        isLicense = ((cvLic_Usage.tExpiryDateUTC == FromUnixEpoch) || (cvLic_Usage.tExpiryDateUTC > datetimenow)) ? true : false;
                    }
                }
                isValid = isLicense ? 1 : 0;
                // expireTime is reported only for eval licenses, as the value from
                // Utils.ConvertToUnixTime; non-eval licenses report 0 even when they carry an
                // expiry date.
                expireTime = cvLic_Usage.Eval ? Utils.ConvertToUnixTime(cvLic_Usage.tExpiryDateUTC) : 0;
            }
            // Covers a parse failure and every failed check; a decrypt failure has already
            // returned with its own message.
            if (isValid == 0)
            {
                strError = @"Invalid License";
            }
        }
        catch (Exception ex)
        {
            // Any exception from the helper or parser resets the outputs and returns the exception
            // text.
            isValid = 0; expireTime = 0; //initialize
            strError = ex.Message;
        }
    }

    //Extend the usage expiry
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ExtendLicUsageExpDate(string encryptedLicense, int newExpDate, out string newEncryptedLic)
    {
        // Decrypts and parses a license, replaces its expiry with the Unix time newExpDate,
        // serializes it with ToString and encrypts the result with EncryptV3. Error text is held
        // only in a local variable; the caller sees newEncryptedLic, which stays empty when
        // decryption or parsing fails.
        newEncryptedLic = string.Empty;
        string strError = string.Empty;
        try
        {
            string decryptedLic = string.Empty;
            string strCppwikey = String.Empty;

            //Obtain the decripted license
            CVEncryptionHelper.EncryptionHelper objEncrypt = new CVEncryptionHelper.EncryptionHelper();
            bool bDecrypted = objEncrypt.Decrypt(encryptedLicense, ref strCppwikey);
            if (!bDecrypted)
            {
                strError = @"Could not decrypt license";
                return;
            }
            
            //Parse license
            CvLicenseUsage cvLic_Usage = CvLicenseUsage.Parse(strCppwikey);            
            if (cvLic_Usage == null)
            {
                strError = @"Could not parse license";
                return;
            }

            //Update expiry date
            cvLic_Usage.tExpiryDateUTC = Utils.ConvertFromUnixTime(newExpDate);
            // 0 maps to the epoch, and clearing Eval makes ValidateLicense treat that date as no
            // expiry rather than as an expired eval.
            if (newExpDate == 0)
            {
                cvLic_Usage.Eval = false;
            }
            //Convert license to string
            decryptedLic = cvLic_Usage.ToString();
            //Encrypt the license
            bool bEncryptDataV3 = objEncrypt.EncryptV3(decryptedLic, ref newEncryptedLic);
            if (!bEncryptDataV3)
            {
                strError = @"Could not encrypt license";
            }
        }
        catch (Exception ex)
        {
            strError = ex.Message;
        }
    }

    /// <summary>
    /// Overwrites the operation type, operation time, expiry and eval flag of a decrypted license
    /// and re-encrypts it. newOpType 1 means Install and any other value UnInstall; newEval is true
    /// for any nonzero value; newOpTime and newExpDate are Unix times. As in ExtendLicUsageExpDate,
    /// errors stay local, and failures before encryption leave the output empty.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void UpdateLicUsage(string encryptedLicense, int newOpType, int newOpTime, int newExpDate, int newEval, out string newEncryptedLicense)
    {
        newEncryptedLicense = string.Empty;
        string strError = string.Empty;
        try
        {
            string decryptedLic = string.Empty;
            string strCppwikey = String.Empty;

            //Obtain the decripted license
            CVEncryptionHelper.EncryptionHelper objEncrypt = new CVEncryptionHelper.EncryptionHelper();
            bool bDecrypted = objEncrypt.Decrypt(encryptedLicense, ref strCppwikey);
            if (!bDecrypted)
            {
                strError = @"Could not decrypt license";
                return;
            }

            //Parse license
            CvLicenseUsage cvLic_Usage = CvLicenseUsage.Parse(strCppwikey);
            if (cvLic_Usage == null)
            {
                strError = @"Could not parse license";
                return;
            }

            //Initialize new License
            cvLic_Usage.OpType = newOpType == 1 ? CvLicenseUsage_OpType.Install : CvLicenseUsage_OpType.UnInstall;
            cvLic_Usage.tOpTimeUTC =  Utils.ConvertFromUnixTime(newOpTime);
            cvLic_Usage.tExpiryDateUTC =   Utils.ConvertFromUnixTime(newExpDate);
            cvLic_Usage.Eval = newEval != 0;

            //Convert license to string
            decryptedLic = cvLic_Usage.ToString();
            
            //Encrypt the license
            bool bEncryptDataV3 = objEncrypt.EncryptV3(decryptedLic, ref newEncryptedLicense);
            if (!bEncryptDataV3)
            {
                strError = @"Could not encrypt license";
            }
        }
        catch (Exception ex)
        {
            strError = ex.Message;
        }
    }

    /// <summary>
    /// Decrypts the stored and the entered password with the same helper and reports isValid 1 only
    /// when the plain texts compare equal. isValid is cleared first so every early return and
    /// exception reports 0.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void ValidateUser(string strTablePswd, string strUserPswd, ref int isValid, ref string strError)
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
                strError = "Could not decrypt Table Password. " + strError;
                return;
            }
            if (!objEncrypt.Decrypt(strUserPswd, ref strInputPassword))
            {
                strError = "Could not decrypt user Password";
                return;
            }

            // string.CompareTo is culture-sensitive; only a result of 0 counts as a match.
            isValid = (strTablePassword.CompareTo(strInputPassword) != 0) ? 0 : 1;
        }
        catch (Exception ex)
        {
            isValid = 0;
            strError = ex.Message;
        }
    }

    /// <summary>
    /// Stored passwords starting with 1, 2 or 3 go whole to Utils.ValidatePasswordWithPIN.
    /// Otherwise the decrypted input is read as password plus a six-character PIN, which must equal
    /// one of the comma-separated entries in strPins. The remaining password is re-encrypted and
    /// checked by ValidateUserNew against the stored value and salt. Example: "secret123456" with
    /// strPins "111111,123456" matches PIN 123456 and validates "secret".
    /// </summary>
    public static void ValidatePasswordWithPinAndSalt(string strTablePswd, string strUserPswd, string userSalt, string strPins, ref int isValid, ref string strError)
    {
        isValid = 0;
        try
        {
            strError = "";
            string strInputPassword = "";
            string userpin = "";
            string encodedPassword = "";
            bool isPinValidated = false;

            // An empty or null strTablePswd throws here, and the catch returns isValid 0 with the
            // exception text.
            if (strTablePswd[0] == '1' || strTablePswd[0] == '2' || strTablePswd[0] == '3')
            {
                Utils.ValidatePasswordWithPIN(strTablePswd, strUserPswd, strPins, ref isValid, ref strError);
                return;
            }

            CVEncryptionHelper.EncryptionHelper objEncrypt = new CVEncryptionHelper.EncryptionHelper();

            if (!objEncrypt.Decrypt(strUserPswd, ref strInputPassword))
            {
                strError = "Could not decrypt user Password";
                return;
            }


            //Current Password is of the form password+pin
            //get pin from the current password, it will be the lat 6 chars of the string
            if (strInputPassword.Length < 6)
            {
                // Too short to hold a PIN: reported as invalid with no error text.
                return;
            }


            //first verify the pin, so extract pin from current password
            userpin = strInputPassword.Substring(strInputPassword.Length - 6, 6);

            //get all the pins for the user, and verify userpin against them
            string[] pinlist = strPins.Split(',');
            //now loop through these to match pins                
            foreach (string pin in pinlist)
            {
                // Entries are compared exactly, without trimming, so in "111111, 123456" the
                // second entry is " 123456" and won't match.
                if (pin.CompareTo(userpin) == 0)
                {
                    isPinValidated = true;
                    break;
                }

            }

            if (isPinValidated == false)
            {
                //user pin not correctly valid.
                return;
            }


            //get the string without pin, as we have validated that the input string contains a valid pin           

            if (!objEncrypt.EncryptV3(strInputPassword.Substring(0, strInputPassword.Length - 6), ref encodedPassword))
            {
                // ValidateUserNew decrypts this value again, so the password passes between the
                // two methods in the helper's encrypted form.
                strError = "Could not encrypt user Password";
                return;
            }

            ValidateUserNew(strTablePswd, encodedPassword, userSalt, ref isValid, ref strError);

        }
        catch (Exception ex)
        {
            isValid = 0;
            strError = ex.Message;
        }
    }

    /// <summary>
    /// Chooses a check by the first character of the stored password: 1 to 3 means reversible
    /// encryption compared after decrypting both sides, 4 a salted SHA-1 digest, and 6 or 7 a check
    /// done by the helper's comparePasswordHash. Any other leading character leaves isValid 0 and
    /// strError empty. The entered password always arrives encrypted and is decrypted first.
    /// </summary>
    public static void ValidateUserNew(string strTablePswd, string strUserPswd, string userSalt, ref int isValid, ref string strError)
    {
        isValid = 0;

        try
        {
            strError = "";
            string strTablePassword = "";
            string strInputPassword = "";

            CVEncryptionHelper.EncryptionHelper objEncrypt = new CVEncryptionHelper.EncryptionHelper();
            SHA1 mySHA1 = new SHA1CryptoServiceProvider();

            if (strTablePswd[0] == '1' || strTablePswd[0] == '2' || strTablePswd[0] == '3') //simple encrytpion scheme
            {
                if (!objEncrypt.Decrypt(strTablePswd, ref strTablePassword))
                {
                    strError = "Could not decrypt Table Password. " + strError;
                    return;
                }
                if (!objEncrypt.Decrypt(strUserPswd, ref strInputPassword))
                {
                    strError = "Could not decrypt user Password";
                    return;
                }

                isValid = (strTablePassword.CompareTo(strInputPassword) != 0) ? 0 : 1;
            }
            else if (strTablePswd[0] == '4') //new Hashing scheme   
            {
                if (!objEncrypt.Decrypt(strUserPswd, ref strInputPassword))
                {
                    strError = "Could not decrypt user Password";
                    return;
                }

                // The buffer holds the password's UTF-8 bytes followed by the salt's UTF-16LE
                // bytes. Example: password "ab" and salt "s" give bytes 61 62 73 00. The 20-byte
                // SHA-1 digest then encodes to 28 Base64 characters, so a matching stored value is
                // 29 characters starting with 4.
                byte[] byteCombined = new byte[System.Text.Encoding.UTF8.GetBytes(strInputPassword).Length + System.Text.Encoding.Unicode.GetBytes(userSalt).Length];

                //Copy the strings to be encrypted to an array of bytes 
                System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(strInputPassword),
                                        0,
                                        byteCombined,
                                        0,
                                        System.Text.Encoding.UTF8.GetBytes(strInputPassword).Length);

                //Buffer the salted value after the password
                System.Buffer.BlockCopy(System.Text.Encoding.Unicode.GetBytes(userSalt),
                                        0,
                                        byteCombined,
                                        System.Text.Encoding.UTF8.GetBytes(strInputPassword).Length,
                                        System.Text.Encoding.Unicode.GetBytes(userSalt).Length);


                byte[] convertedvalue = mySHA1.ComputeHash(byteCombined);
                string encodedPassword = System.Convert.ToBase64String(convertedvalue);

                encodedPassword = "4" + encodedPassword;
                isValid = 0;
                //case insensitive compare, since base64string when created from unicode has mixed cases
                if (string.Equals(encodedPassword, strTablePswd, StringComparison.OrdinalIgnoreCase))
                {
                    isValid = 1;
                }
            }
            else if ((strTablePswd[0] == '6') || (strTablePswd[0] == '7'))
            {
                if (!objEncrypt.Decrypt(strUserPswd, ref strInputPassword))
                {
                    strError = "Could not decrypt user Password";
                    return;
                }

                // The last argument is true only for the 7 format. The helper sets isValid through
                // ref, and a false return forces it back to 0.
                bool flag = objEncrypt.comparePasswordHash(strInputPassword, userSalt, strTablePswd, ref isValid, (strTablePswd[0] == '7'));

                if (!flag)
                {
                    isValid = 0;
                }
            }
        }
        catch (Exception ex)
        {
            isValid = 0;
            strError = ex.Message;
        }
    }

    /// <summary>
    /// Encrypts plainText with EncryptV3. On an exception the text is sent to the client as a
    /// message and encryptedText stays empty; EncryptV3's own success flag is not returned.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void pswEncryption(string plainText, out string encryptedText)
    {
        encryptedText = string.Empty;
        CVEncryptionHelper.EncryptionHelper obj = new CVEncryptionHelper.EncryptionHelper();
        try
        {
            obj.EncryptV3(plainText, ref encryptedText);
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send(e.ToString());
        }
    }

    /// <summary>
    /// Mirror of pswEncryption using Decrypt; its success flag is not returned either, so the
    /// caller sees only the text left in decryptedText.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void pswDecryption(string encryptedText, out string decryptedText)
    {
        decryptedText = string.Empty;
        CVEncryptionHelper.EncryptionHelper obj = new CVEncryptionHelper.EncryptionHelper();
        try
        {
            obj.Decrypt(encryptedText, ref decryptedText);
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send(e.ToString());
        }
    }

    /// <summary>
    /// This and the following xp_ procedures forward their arguments to the licensing helper and
    /// return its code. Outputs are preset to 0 or empty and retVal to 0, so when the helper
    /// throws, the caller gets those defaults plus the exception text as a pipe message.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static int xp_buildAALFld(int licType, int licIssued, int licUsed, int evalDays, int bEval, out string EncryptedLicense)
    {
        int retVal = 0;
        EncryptedLicense = string.Empty;
        CVLicensing.LicenseHelper obj = new CVLicensing.LicenseHelper();
        try
        {
            retVal = obj.xp_buildAALFld(licType, licIssued, licUsed, evalDays, bEval, ref EncryptedLicense, 0 /*csid*/);
        }
        catch (Exception ex)
        {
            SqlContext.Pipe.Send(ex.ToString());
        }
        return retVal;
    }

    /// <summary>
    /// Same pattern as xp_buildAALFld, passing inEnclic through and receiving the new encrypted
    /// string.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static int xp_EncCSLFLD(int csId, int OEMId, int MachID, int isCSEval, int relnum, int evalDays,
                                   int expDate, string inEnclic, out string EncryptedLicense)
    {
        int retVal = 0;
        EncryptedLicense = string.Empty;
        CVLicensing.LicenseHelper obj = new CVLicensing.LicenseHelper();
        try
        {
            retVal = obj.xp_EncCSLFLD(csId, OEMId, MachID, isCSEval, relnum, evalDays, expDate, inEnclic, ref EncryptedLicense, 0 /*csid*/);
        }
        catch (Exception ex)
        {
            SqlContext.Pipe.Send(ex.ToString());
        }
        return retVal;
    }

    /// <summary>
    /// Returns the helper's code with the two counts read from inaalfld; both stay 0 on an
    /// exception.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static int xp_getAALInfo(string inaalfld, out int LicTotal, out int LicUsed)
    {
        int retVal = 0;
        CVLicensing.LicenseHelper obj = new CVLicensing.LicenseHelper();
        LicTotal = 0;
        LicUsed = 0;
        try
        {
            retVal = obj.xp_getAALInfo(inaalfld, ref LicTotal, ref LicUsed);
        }
        catch (Exception ex)
        {
            SqlContext.Pipe.Send(ex.ToString());
        }
        return retVal;
    }

    /// <summary>
    /// Like xp_getAALInfo, with two more values read from cslFld, all preset to 0.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static int xp_getAALInfo2(string cslFld, out int LicTotal2, out int LicUsed2, out int bEval2, out int oldExpTime2)
    {
        int retVal = 0;
        CVLicensing.LicenseHelper obj = new CVLicensing.LicenseHelper();
        LicTotal2 = 0;
        LicUsed2 = 0;
        bEval2 = 0;
        oldExpTime2 = 0;
        try
        {
            retVal = obj.xp_getAALInfo2(cslFld, ref LicTotal2, ref LicUsed2, ref bEval2, ref oldExpTime2);
        }
        catch (Exception ex)
        {
            SqlContext.Pipe.Send(ex.ToString());
        }
        return retVal;
    }

    /// <summary>
    /// All five outputs are zeroed before the call, so an exception returns zeros with retVal 0.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static int xp_getCSInfoByLicKey(string csLicKey, out int isEval, out int isStaicIP, out int machineID, out int drMachineId, out int leasedCSExpTime)
    {
        int retVal = 0;
        CVLicensing.LicenseHelper obj = new CVLicensing.LicenseHelper();
        isEval = 0;
        isStaicIP = 0;
        machineID = 0;
        drMachineId = 0;
        leasedCSExpTime = 0;
        try
        {
            retVal = obj.xp_getCSInfoByLicKey(csLicKey, ref isEval, ref isStaicIP, ref machineID, ref drMachineId, ref leasedCSExpTime);
        }
        catch (Exception ex)
        {
            SqlContext.Pipe.Send(ex.ToString());
        }
        return retVal;
    }

    /// <summary>
    /// All fifteen outputs are preset, so an exception returns them as zeros and empty strings with
    /// retVal 0.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static int xp_RetrieveValidateLicKeyInfo(string csLicKey, out int machineID, out int drMachineId, out int newRepMachID,
                                   out int csId, out int OEMId, out int isCSEval, out int relnum, out int keyType,
                                   out int rmkc, out int evalDays, out int expDate, out string encLic,
                                   out string licTypeList, out string GUID, out int commcellFlag)
    {
        int retVal = 0;
        CVLicensing.LicenseHelper obj = new CVLicensing.LicenseHelper();
        machineID = 0; drMachineId = 0; newRepMachID = 0; csId = 0; OEMId = 0; isCSEval = 0; relnum = 0;
        keyType = 0; rmkc = 0; evalDays = 0; expDate = 0; licTypeList = string.Empty; encLic = string.Empty; GUID = string.Empty;
        commcellFlag = 0;
        try
        {
            retVal = obj.xp_RetrieveValidateLicKeyInfo(csLicKey, ref machineID, ref drMachineId, ref newRepMachID, 
                                                        ref csId, ref OEMId, ref isCSEval, ref relnum, ref keyType, 
                                                       ref rmkc, ref evalDays, ref expDate, ref encLic, ref licTypeList,
                                                       ref GUID, ref commcellFlag);
        }
        catch (Exception ex)
        {
            SqlContext.Pipe.Send(ex.ToString());
        }
        return retVal;
    }

    
     /// <summary>
     /// Writes content to filename, replacing the file or appending to it, and either way creates a
     /// missing file; then it optionally appends CRLF as a separate write. If that second write
     /// fails, the content is already on disk but errorMessage still reports the failure. Errors
     /// come back as text and are never raised.
     /// </summary>
     [Microsoft.SqlServer.Server.SqlProcedure]
    public static void WriteToFile(string filename, string content, out string errorMessage, bool append, bool addNewLine)
    {
        errorMessage = "";
        try
        {
            if (append)
            {
                System.IO.File.AppendAllText(filename, content);
            }
            else
            {
                System.IO.File.WriteAllText(filename, content);
            }

            if (addNewLine)
            {
                System.IO.File.AppendAllText(filename, "\r\n");
            }
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Creates or overwrites filename with content; any exception, including one for null content,
    /// comes back as errorMessage.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void WriteBytesToFile(string filename, byte[] content, out string errorMessage)
    {
        errorMessage = "";
        try
        {
            System.IO.File.WriteAllBytes(filename, content);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// File.Exists already returns false for an invalid path or missing permission, so false
    /// doesn't tell an absent file from an unreachable one; the catch yields false for anything
    /// else.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static bool FileExists(string filename)
    {
        try
        {
            return System.IO.File.Exists(filename);
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>
    /// With overwriteFile false, an existing destination makes File.Copy throw, and the message
    /// comes back as errorMessage.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CopyFile(string sourcefilename, string destinationFileName, out string errorMessage, bool overwriteFile)
    {
        errorMessage = "";
        try
        {
            System.IO.File.Copy(sourcefilename, destinationFileName, overwriteFile);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }
}
