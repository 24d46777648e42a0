using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class PasswordTests
{
    internal static string Encrypt(string plainText)
    {
        string encryptedText;
        StoredProcedures.pswEncryption(plainText, out encryptedText);
        return encryptedText;
    }

    internal static string Decrypt(string encryptedText)
    {
        string decryptedText;
        StoredProcedures.pswDecryption(encryptedText, out decryptedText);
        return decryptedText;
    }

    private static int Validate(string tablePassword, string userPassword, ref string error, string salt = null)
    {
        int isValid = -1;
        if (salt == null)
        {
            StoredProcedures.ValidateUser(tablePassword, userPassword, ref isValid, ref error);
        }
        else
        {
            StoredProcedures.ValidateUserNew(tablePassword, userPassword, salt, ref isValid, ref error);
        }
        return isValid;
    }

    [Fact]
    public void EncryptionRoundTrip()
    {
        string encrypted = Encrypt("secret");
        Assert.StartsWith("3", encrypted);
        Assert.DoesNotContain("secret", encrypted);
        Assert.Equal("secret", Decrypt(encrypted));
    }

    [Fact]
    public void ValidateUserComparesPasswords()
    {
        string error = null;
        Assert.Equal(1, Validate(Encrypt("pw"), Encrypt("pw"), ref error));
        Assert.Equal(0, Validate(Encrypt("pw"), Encrypt("px"), ref error));
        Assert.Equal(0, Validate(Encrypt("pw"), "3garbage", ref error));
        Assert.Equal("Could not decrypt user Password", error);
        Assert.Equal(0, Validate("3garbage", Encrypt("pw"), ref error));
        Assert.StartsWith("Could not decrypt Table Password", error);
    }

    [Fact]
    public void ValidateUserNewBySchemes()
    {
        string error = null;
        Assert.Equal(1, Validate(Encrypt("pw"), Encrypt("pw"), ref error, "salt"));
        Assert.Equal(0, Validate(Encrypt("pw"), Encrypt("px"), ref error, "salt"));

        string scheme4 = Scheme4("pw", "salt");
        Assert.Equal(1, Validate(scheme4, Encrypt("pw"), ref error, "salt"));
        Assert.Equal(1, Validate(scheme4.ToLowerInvariant(), Encrypt("pw"), ref error, "salt"));
        Assert.Equal(0, Validate(scheme4, Encrypt("pw"), ref error, "other"));
        Assert.Equal(0, Validate(scheme4, "3garbage", ref error, "salt"));
        Assert.Equal("Could not decrypt user Password", error);

        string scheme6 = "6" + Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("saltpw")));
        string scheme7 = "7" + Convert.ToBase64String(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes("saltpw")));
        Assert.Equal(1, Validate(scheme6, Encrypt("pw"), ref error, "salt"));
        Assert.Equal(1, Validate(scheme7, Encrypt("pw"), ref error, "salt"));
        Assert.Equal(0, Validate(scheme7, Encrypt("px"), ref error, "salt"));
        Assert.Equal(0, Validate("7short", Encrypt("pw"), ref error, "salt"));
    }

    [Fact]
    public void ConvertBetweenV3AndV5()
    {
        string v5 = UserDefinedFunctions.pswConvertV3ToV5(Encrypt("secret"));
        Assert.StartsWith("5", v5);
        Assert.Equal("secret", Decrypt(UserDefinedFunctions.pswConvertV5ToV3(v5)));

        Assert.StartsWith("5", UserDefinedFunctions.pswConvertV3ToV5(XmlForm(Encrypt("secret"))));
        Assert.Equal("secret", Decrypt(UserDefinedFunctions.pswConvertV5ToV3(XmlForm(v5))));

        Assert.Contains("ErrorCode : 1", Assert.Throws<ArgumentException>(() => UserDefinedFunctions.pswConvertV5ToV3(Encrypt("secret"))).Message);
        Assert.Contains("ErrorCode : 1", Assert.Throws<ArgumentException>(() => UserDefinedFunctions.pswConvertV3ToV5("3garbage")).Message);
    }

    [Fact]
    public void GeneratePinsGivesCurrentPinAndGraceIntervals()
    {
        string[] pins = new PinGenerator().GeneratePins("JBSWY3DPEHPK3PXP").Split(',');
        Assert.Equal(11, pins.Length);
        Assert.All(pins, pin => Assert.Matches("^[0-9]{6}$", pin));
        Assert.Contains(Totp(Encoding.ASCII.GetBytes("Hello!").Concat(new byte[] { 0xde, 0xad, 0xbe, 0xef }).ToArray()), pins);

        Exception e = Assert.Throws<Exception>(() => new PinGenerator().GeneratePins("JBSWY3DP1"));
        Assert.StartsWith("Illegal character", e.Message);
    }

    [Fact]
    public void ValidatePasswordWithPinAndSaltWithGeneratedPins()
    {
        string pins = new PinGenerator().GeneratePins("JBSWY3DPEHPK3PXP");
        string error = null;
        int isValid = -1;
        StoredProcedures.ValidatePasswordWithPinAndSalt(Encrypt("pw"), Encrypt("pw" + pins.Split(',')[3]), "salt", pins, ref isValid, ref error);
        Assert.Equal(1, isValid);
        StoredProcedures.ValidatePasswordWithPinAndSalt(Scheme4("pw", "salt"), Encrypt("pw" + pins.Split(',')[0]), "salt", pins, ref isValid, ref error);
        Assert.Equal(1, isValid);
    }

    [Theory]
    [InlineData('3')]
    [InlineData('4')]
    public void PinRule(char scheme)
    {
        string table = scheme == '3' ? Encrypt("pw") : Scheme4("pw", "salt");
        Assert.Equal(1, ValidateWithPin(table, "pw654321"));
        Assert.Equal(0, ValidateWithPin(table, "pw000000"));
        Assert.Equal(0, ValidateWithPin(table, "12345"));
        Assert.Equal(0, ValidateWithPin(table, "px654321"));
        string error = null;
        int isValid = -1;
        StoredProcedures.ValidatePasswordWithPinAndSalt(table, "3garbage", "salt", "654321", ref isValid, ref error);
        Assert.Equal("Could not decrypt user Password", error);
    }

    private static int ValidateWithPin(string table, string userPassword)
    {
        string error = null;
        int isValid = -1;
        StoredProcedures.ValidatePasswordWithPinAndSalt(table, Encrypt(userPassword), "salt", "123456,654321", ref isValid, ref error);
        return isValid;
    }

    private static string Scheme4(string password, string salt)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(password).Concat(Encoding.Unicode.GetBytes(salt)).ToArray();
        return "4" + Convert.ToBase64String(SHA1.Create().ComputeHash(bytes));
    }

    // The "|#" form: a leading character, then base64 of the text with its first character escaped.
    private static string XmlForm(string encrypted)
    {
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(encrypted));
        return "x|#" + (int)encoded[0] + ";" + encoded.Substring(1);
    }

    // RFC 6238: SHA-1, 30 s steps, 6 digits
    private static string Totp(byte[] key)
    {
        byte[] counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(counter);
        byte[] hash = new HMACSHA1(key).ComputeHash(counter);
        int offset = hash[19] & 0xf;
        int code = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (code % 1000000).ToString("D6");
    }
}
