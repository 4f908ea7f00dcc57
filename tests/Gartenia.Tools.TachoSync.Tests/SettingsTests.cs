/*
 * Checks that settings survive a save and load through the file at Settings.DataPath. One test
 * fills many kinds of setting, saves, and confirms that the password and token strings cannot be
 * read in the saved bytes. It then loads the file and compares each value. The other test puts a
 * serialized ArrayList in the file and expects loading to fail.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Gartenia.Tools.TachoSync.Models;
using Xunit;

namespace Gartenia.Tools.TachoSync.Tests
{
    public class SettingsTests : ServiceFixture
    {
        [Fact]
        public void SaveThenLoad_KeepsSettingsEncryptsSecretsAndDropsEmptyUploadPaths()
        {
            var settings = SettingsFor("alice", "pw-secret", "/down", "/up", "");
            var account = settings.AccountSettings[0];
            account.Credentials.Token = new Token(new TokenResponse { AccessToken = "access-secret", RefreshToken = "refresh-secret", ExpiresIn = 300, RefreshExpiration = 600 });
            account.CompanyOffsets["C1"] = 7;
            account.FallbackCompanyIdent = "C1";
            settings.ContainerFormat = "C1B";
            settings.UpdateInterval = TimeSpan.FromMinutes(15);
            settings.ProxySettings.IsEnabled = true;
            settings.ProxySettings.Address = "proxy.local";
            settings.ProxySettings.Port = 8080;

            settings.Save();

            // Reading the bytes as UTF-8 text finds any secret stored as plain text. A failing
            // DoesNotContain means a secret reached disk readable.
            var raw = Encoding.UTF8.GetString(File.ReadAllBytes(Settings.DataPath));
            Assert.DoesNotContain("pw-secret", raw);
            Assert.DoesNotContain("access-secret", raw);
            Assert.DoesNotContain("refresh-secret", raw);

            var loaded = Settings.Load();
            var loadedAccount = Assert.Single(loaded.AccountSettings);
            Assert.Equal("alice", loadedAccount.Credentials.Username);
            Assert.Equal("pw-secret", loadedAccount.Credentials.Password);
            Assert.Equal("access-secret", loadedAccount.Credentials.Token.AccessToken);
            Assert.Equal(7, loadedAccount.CompanyOffsets["C1"]);
            Assert.Equal("C1", loadedAccount.FallbackCompanyIdent);
            Assert.Equal("/down", loadedAccount.DownloadPath.Path);
            Assert.Equal("/up", Assert.Single(loadedAccount.UploadPaths).Path);
            Assert.Equal("C1B", loaded.ContainerFormat);
            Assert.Equal(TimeSpan.FromMinutes(15), loaded.UpdateInterval);
            Assert.Equal(8080, loaded.ProxySettings.Port);
        }

        [Fact]
        public void Load_RefusesFileHoldingForeignType()
        {
            // Settings writes its own file first. FileMode.Create then truncates it and puts an
            // ArrayList in its place.
            new Settings().Save();
            using (var fs = File.Open(Settings.DataPath, FileMode.Create))
                new BinaryFormatter().Serialize(fs, new ArrayList { "x" });

            // Load must reject a stream whose root object is not a settings object, and it does so
            // by throwing SerializationException.
            Assert.Throws<SerializationException>(() => Settings.Load());
        }
    }
}
