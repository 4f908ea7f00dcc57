using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Gartenia.Api.FileExchange.Client.Api;
using Gartenia.Api.FileExchange.Client.Client;
using Gartenia.Tools.TachoSync.Communication;
using Gartenia.Tools.TachoSync.Models;
using Gartenia.Tools.TachoSync.SmartStick;
using Xunit;
using Directory = System.IO.Directory;
using ExceptionFactory = Gartenia.Tools.TachoSync.Communication.ExceptionFactory;

namespace Gartenia.Tools.TachoSync.Tests
{
    public class CommunicationTests : ServiceFixture
    {
        [Fact]
        public void CredentialsIsValid_OnlyForTheAccountsPassword()
        {
            AddAccount("alice", "secret");

            Assert.True(new Credentials { Username = "alice", Password = "secret" }.IsValid);
            Assert.False(new Credentials { Username = "alice", Password = "wrong" }.IsValid);
        }

        [Fact]
        public void BuildConfiguration_BasicWithoutTokenBearerWithToken()
        {
            var basic = ApiHelper.BuildConfiguration(new Credentials { Username = "alice", Password = "secret" });
            var bearer = ApiHelper.BuildConfiguration(new Credentials
            {
                Username = "alice",
                Password = "secret",
                Token = new Token(new TokenResponse { AccessToken = "abc", ExpiresIn = 300, RefreshExpiration = 600 })
            });

            Assert.Equal("alice", basic.Username);
            Assert.Equal("secret", basic.Password);
            Assert.False(basic.DefaultHeaders.ContainsKey("Authorization"));
            Assert.Null(bearer.Username);
            Assert.Equal("Bearer abc", bearer.DefaultHeaders["Authorization"]);
        }

        [Fact]
        public void BuildConfiguration_FailedTokenRefreshKeepsTheTokens()
        {
            // The identity server cannot be reached here, so the refresh gets no answer.
            var token = new Token(new TokenResponse { AccessToken = "abc", RefreshToken = "refresh", ExpiresIn = -1, RefreshExpiration = 600 });

            // ExpiresIn of -1 makes the access token already expired, so building the
            // configuration tries a refresh. The test expects that failure to leave both the
            // access token and the refresh token in place.
            var bearer = ApiHelper.BuildConfiguration(new Credentials { Username = "alice", Token = token });

            Assert.Equal("Bearer abc", bearer.DefaultHeaders["Authorization"]);
            Assert.Equal("refresh", token.RefreshToken);
        }

        [Fact]
        public void ProxySettingsToWebProxy_NullWhileDisabledElseAddressPortAndCredentials()
        {
            var proxy = new ProxySettings();
            // A new ProxySettings is disabled, and the explicit cast then yields null rather than
            // a proxy.
            Assert.Null((WebProxy)proxy);

            proxy.IsEnabled = true;
            proxy.Address = "proxy.local";
            proxy.Port = 8080;
            proxy.Credentials.Username = "user";
            var webProxy = (WebProxy)proxy;

            // Only a host name is given, so the expected URI shows the cast adding the http scheme
            // and the port.
            Assert.Equal(new Uri("http://proxy.local:8080"), webProxy.Address);
            Assert.Equal("user", ((NetworkCredential)webProxy.Credentials).UserName);
        }

        [Fact]
        public async Task GetCompanies_PagesThroughAllAndAddsOffsetOnlyForNewCompanies()
        {
            AddAccount("alice", "secret");
            for (var i = 0; i < 120; i++)
                AddCompany("alice", $"C{i:000}", $"T{i:000}");
            var account = SettingsFor("alice", "secret", "").AccountSettings[0];
            account.CompanyOffsets["C005"] = 9;

            var companies = await new CompanyLoader(CancellationToken.None, Log).GetCompanies(account, null);

            // Counting distinct idents catches both a page that was fetched twice and one that was
            // skipped.
            Assert.Equal(120, companies.Select(c => c.Ident).Distinct().Count());
            Assert.Equal(120, account.CompanyOffsets.Count);
            Assert.Equal(9, account.CompanyOffsets["C005"]);
            Assert.Equal(0, account.CompanyOffsets["C119"]);
        }

        [Fact]
        public async Task Pipeline_RebuildsConfigurationOnceOn401AndRetriesOnlyTransientErrors()
        {
            AddAccount("alice", "secret");
            // The password "old" makes the first call fail with 401. ExceptionFactory.Handle, from
            // the Communication namespace, turns that response into the exception the pipeline
            // reacts to.
            var api = new HealthApi(ApiHelper.BuildConfiguration(new Credentials { Username = "alice", Password = "old" })) { ExceptionFactory = ExceptionFactory.Handle };
            var rebuilt = 0;

            using (var wrapper = new ResiliencePipelineWrapper<string>(CancellationToken.None, api,
                () => { rebuilt++; return ApiHelper.BuildConfiguration(new Credentials { Username = "alice", Password = "secret" }); }, Log))
            {
                // The 401 makes the wrapper call the factory lambda once, with the right password,
                // and then retry. So the result carries no exception and rebuilt is 1.
                var refreshed = await wrapper.ExecuteAsync(() => api.VersionWithHttpInfo().Data);
                Assert.Null(refreshed.Exception);
                Assert.Equal(1, rebuilt);

                var calls = 0;
                // A 503 counts as transient. Four calls mean the first try plus three retries, and
                // the last exception comes back in the result instead of being thrown.
                var transient = await wrapper.ExecuteAsync(() => { calls++; throw new ApiException(503, "unavailable"); });
                Assert.Equal(4, calls);
                Assert.Equal(503, ((ApiException)transient.Exception).ErrorCode);

                calls = 0;
                // A 404 is not retried: there is one call, and the exception is returned in the
                // result.
                var notFound = await wrapper.ExecuteAsync(() => { calls++; throw new ApiException(404, "not found"); });
                Assert.Equal(1, calls);
                Assert.IsType<ApiException>(notFound.Exception);
            }
        }

        [Fact]
        public async Task Download_OneCompanyGoesStraightIntoTheDownloadPathAndSavesItsOffset()
        {
            AddAccount("alice", "secret");
            AddCompany("alice", "C1", "T1", "a.DDD", "b.ddd", "c.C1B");
            var download = NewFolder("down");

            // With a single company, files are written straight into the download path with no
            // token subfolder. Only DDD containers are expected, in either letter case, so c.C1B
            // stays behind.
            await new ContainerDownloader(SettingsFor("alice", "secret", download), CancellationToken.None, Log).RunAsync();

            Assert.Equal(new[] { "a.DDD", "b.ddd" }, FilesIn(download));
            // The saved offset is 2: the offset 0 it started from plus the two containers
            // returned.
            Assert.Equal(2, Settings.Load().AccountSettings[0].CompanyOffsets["C1"]);
        }

        [Fact]
        public async Task Download_SeveralCompaniesGoIntoTokenFoldersContinueFromOffsetsAndKeepExistingFiles()
        {
            AddAccount("alice", "secret");
            AddCompany("alice", "C1", "T1", "a.DDD");
            AddCompany("alice", "C2", "T2", "b.DDD");
            var download = NewFolder("down");
            Directory.CreateDirectory(Path.Combine(download, "T1"));
            // A file already present under T1 with the text "kept" must not be overwritten by the
            // download of the same name.
            File.WriteAllText(Path.Combine(download, "T1", "a.DDD"), "kept");

            await new ContainerDownloader(SettingsFor("alice", "secret", download), CancellationToken.None, Log).RunAsync();

            Assert.Equal(new[] { "T1/a.DDD", "T2/b.DDD" }, FilesIn(download));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(download, "T1", "a.DDD")));

            // The downloaded b.DDD is removed, and c.DDD is added to C2 one second later. With
            // C2's saved offset of 1, the second run brings down only c.DDD, and the offset
            // becomes 2.
            File.Delete(Path.Combine(download, "T2", "b.DDD"));
            AddCompany("alice", "C2", "T2", "c.DDD");
            await new ContainerDownloader(Settings.Load(), CancellationToken.None, Log).RunAsync();

            Assert.Equal(new[] { "T1/a.DDD", "T2/c.DDD" }, FilesIn(download));
            Assert.Equal(2, Settings.Load().AccountSettings[0].CompanyOffsets["C2"]);
        }

        [Fact]
        public async Task Download_CredentialsRefusedMidRunStopBeforeRunReturnsWithNothingWritten()
        {
            AddAccount("alice", "secret");
            AddCompany("alice", "C1", "T1", "a.DDD");
            var download = NewFolder("down");
            // The hook changes the account's password as soon as the downloader logs "starting
            // download", so every call after that gets 401.
            Log.OnMessage = m =>
            {
                if (m.StartsWith("starting download"))
                    AddAccount("alice", "changed");
            };

            await new ContainerDownloader(SettingsFor("alice", "secret", download), CancellationToken.None, Log).RunAsync();

            // This must be the exact message "invalid credentials", because Contains on the list
            // compares whole entries.
            Assert.Contains("invalid credentials", Log.Messages);
            Assert.Empty(FilesIn(download));
        }

        [Fact]
        public async Task Download_SkipsAccountWithoutDownloadPathAndWritesNothingForRefusedAccount()
        {
            AddAccount("alice", "secret");
            AddCompany("alice", "C1", "T1", "a.DDD");
            var download = NewFolder("down");
            var settings = SettingsFor("alice", "secret", "");
            // The first account has no download path and must be skipped with a log entry. The
            // second has a path but a wrong password, so nothing may land in it.
            settings.AccountSettings.Add(SettingsFor("alice", "wrong", download).AccountSettings[0]);

            await new ContainerDownloader(settings, CancellationToken.None, Log).RunAsync();

            Assert.Contains(Log.Messages, m => m.Contains("download-path is empty"));
            Assert.Empty(FilesIn(download));
        }

        [Fact]
        public async Task Upload_SendsFilesUnderFallbackCompanyThenDeletesThemAndKeepsFailures()
        {
            AddAccount("alice", "secret");
            AddCompany("alice", "C1", "T1");
            var upload = NewFolder("up");
            File.WriteAllText(Path.Combine(upload, "x.DDD"), "x");
            var settings = SettingsFor("alice", "secret", "", upload);
            settings.AccountSettings[0].FallbackCompanyIdent = "C9";

            await new ContainerUploader(settings, CancellationToken.None, Log).RunAsync();

            Assert.Equal(new[] { "x.DDD" }, FilesIn(upload));

            settings.AccountSettings[0].FallbackCompanyIdent = "C1";
            await new ContainerUploader(settings, CancellationToken.None, Log).RunAsync();

            Assert.Empty(FilesIn(upload));
            Assert.Equal("x", File.ReadAllText(Path.Combine(Data, "alice", "C1", "x.DDD")));
        }

        [Fact]
        public async Task UploadSmartStick_SendsUnassignedAndReturnsTheFailedFiles()
        {
            AddAccount("alice", "secret");
            var files = new List<SmartStickFile> { new SmartStickFile { Name = "s1.DDD", Data = new byte[] { 1 } }, new SmartStickFile { Name = "s2.DDD", Data = new byte[] { 2 } } };
            var settings = SettingsFor("alice", "secret", "");
            var uploader = new ContainerUploader(settings, CancellationToken.None, Log);

            var failed = await uploader.UploadSmartStickAsync(SettingsFor("alice", "wrong", "").AccountSettings[0], null, files);
            Assert.Equal(files, failed);
            Assert.False(Directory.Exists(Path.Combine(Data, "alice", "unassigned")));

            failed = await uploader.UploadSmartStickAsync(settings.AccountSettings[0], null, files);
            Assert.Empty(failed);
            Assert.Equal(new[] { "s1.DDD", "s2.DDD" }, FilesIn(Path.Combine(Data, "alice", "unassigned")));
        }
    }
}
