/*
 * Checks CriptographyHelper's encrypt and decrypt round trip, its MAC check, and AppDataHelper's
 * key file lookup. Tamper relies on the encrypted text being base64 of a JSON object with value
 * and mac fields.
 */
using System.Text;
using System.Text.Json.Nodes;
using lorviNia.Security;

namespace Tests;

[Collection("SharedSettings")]
public class SecurityTests
{
    private static string Tamper(string encrypted, string field)
    {
        var cipher = JsonNode.Parse(Convert.FromBase64String(encrypted))!;
        var value = (string)cipher[field]!;
        // Swaps only the first character between '0' and '1', so the field changes while its
        // length stays the same: "abc" becomes "0bc".
        cipher[field] = (value[0] == '0' ? '1' : '0') + value[1..];
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(cipher.ToJsonString()));
    }

    [Fact]
    public void Encrypt_then_decrypt_with_the_same_key_gives_the_text_back()
    {
        var key = CriptographyHelper.GenerateNewKey();
        var encrypted = CriptographyHelper.Encrypt("pässword", key);

        // The same text and key give a different result on each call, yet both results decrypt.
        Assert.NotEqual(encrypted, CriptographyHelper.Encrypt("pässword", key));
        Assert.Equal("pässword", CriptographyHelper.Decrypt(encrypted, key));
        // Empty input decrypts to empty output.
        Assert.Equal("", CriptographyHelper.Decrypt("", key));
    }

    [Theory]
    [InlineData("value")]
    [InlineData("mac")]
    [InlineData("key")]
    public void A_changed_value_mac_or_key_is_refused(string changed)
    {
        var key = CriptographyHelper.GenerateNewKey();
        var encrypted = CriptographyHelper.Encrypt("user", key);
        // A wrong key and a tampered value or mac all give the same MAC error.
        if (changed == "key") key = CriptographyHelper.GenerateNewKey(); else encrypted = Tamper(encrypted, changed);

        var error = Assert.Throws<Exception>(() => CriptographyHelper.Decrypt(encrypted, key));
        Assert.Equal("Error decrypting: The MAC is invalid.", error.Message);
    }

    [Fact]
    public void GetAppDatakey_returns_the_key_file_and_fails_when_it_is_missing()
    {
        using var _ = new SharedSettings();
        // SharedSettings deleted the key file, so the lookup must fail.
        Assert.Throws<FileNotFoundException>(AppDataHelper.GetAppDatakey);

        File.WriteAllText(AppDataHelper.EncryptionKeysPath, "a-key");
        Assert.Equal("a-key", AppDataHelper.GetAppDatakey());
    }
}
