/*
 * Tests the OneDrive action's non-UI behaviour against a OneDrive service that each test starts in
 * its own process on a loopback port. Each test gets a fresh temp folder holding the service's
 * drive, the redirected application-data config and the action's settings file. Most tests follow
 * one path: sign in over HTTP for real tokens, save an action carrying them, restore it through
 * ActionFactory as the host would, then call the action. Disposal stops the service and removes
 * the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using Newtonsoft.Json;
using Xunit;

namespace OneDriveAction.Tests
{
    /// <summary>
    /// The action's work that runs without WPF: settings file, folder list, token refresh and
    /// sign-out, against the stand-in service started in-process on a free loopback port.
    /// </summary>
    public class OneDriveActionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the Guid gives each test its own folder,
        /// service and files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "OneDriveActionTests", Guid.NewGuid().ToString("N"));

        private readonly OneDriveService.OneDriveService service;

        public OneDriveActionTests()
        {
            Directory.CreateDirectory(this.Drive);

            // Mono's application-data folder: oneDrive.config stays away from the user's own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this.folder, "config"));

            // Binding to port 0 makes the OS pick a free port. The listener is stopped once the
            // port is read so the service can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            this.service = new OneDriveService.OneDriveService(this.Drive, port);
            this.service.Start();
            // These are set only after Start, so the URLs carry the port the service actually
            // bound.
            Environment.SetEnvironmentVariable("ONEDRIVE_GRAPH_URL", this.service.GraphUrl);
            Environment.SetEnvironmentVariable("ONEDRIVE_LOGIN_URL", this.service.LoginUrl);
        }

        private string Drive
        {
            get { return Path.Combine(this.folder, "drive"); }
        }

        private string SettingsFile
        {
            get { return Path.Combine(this.folder, "action.xml"); }
        }

        private static string ConfigFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OneDriveAction", "oneDrive.config"); }
        }

        public void Dispose()
        {
            this.service.Dispose();
            // A recursive delete removes the drive contents, the config under XDG_CONFIG_HOME and
            // the settings file in one step.
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void SavedSignedInActionIsRestoredByItsFactory()
        {
            var saved = new OneDriveActionImpl(new SignedInAction("access-token-1", "Bearer", "refresh-token-1"))
            {
                Name = "Scans",
                TargetFolder = @"Work\Scans",
            };
            // The three token values must not appear as plain text in the saved file. The restored
            // action must still report the token type and a signed-in state, so the tokens survive
            // the round trip in some other form.
            saved.Save(this.SettingsFile);

            string text = File.ReadAllText(this.SettingsFile);
            Assert.DoesNotContain("access-token-1", text);
            Assert.DoesNotContain("refresh-token-1", text);
            Assert.DoesNotContain("Bearer", text);

            var factory = new ActionFactory();
            Assert.Contains(saved.TypeId, factory.GetSupportedTypeId());
            var restored = (OneDriveActionImpl)factory.Create(saved.TypeId, this.SettingsFile);
            Assert.Equal(saved.Id, restored.Id);
            Assert.Equal("Scans", restored.Name);
            Assert.Equal(@"Work\Scans", restored.TargetFolder);
            Assert.Equal("Bearer", restored.TokenType);
            Assert.True(restored.IsLoggedIn);
        }

        [Fact]
        public void FactoryGivesNullForAnUnsupportedTypeId()
        {
            var factory = new ActionFactory();
            // An unknown Guid is both unsupported and makes Create return null rather than throw.
            Assert.False(factory.IsSupportedType(Guid.NewGuid()));
            Assert.Null(factory.Create(Guid.NewGuid(), this.SettingsFile));
        }

        [Fact]
        public void ReaderSkipsElementsItDoesNotKnow()
        {
            // Unknown elements appear before, between and among the known ones, both with child
            // content and empty. The reader must step over them without losing Name, TargetFolder
            // or Id. The empty token elements leave the restored action signed out.
            File.WriteAllText(this.SettingsFile, @"<?xml version=""1.0"" encoding=""utf-8""?>
<OneDriveAction>
  <Version>1.0.0.0</Version>
  <Extra><Inner>x</Inner></Extra>
  <Name>Scans</Name>
  <Unknown />
  <TargetFolder>Work</TargetFolder>
  <Id>{0b0e4ad2-8f0e-4c55-9d5c-7f6a3c2f1e11}</Id>
  <AccessToken />
  <TokenType />
  <RefreshToken />
  <Code />
</OneDriveAction>");

            var restored = (OneDriveActionImpl)new ActionFactory().Create(ActionFactory.OneDriveActionGuid, this.SettingsFile);

            Assert.Equal("Scans", restored.Name);
            Assert.Equal("Work", restored.TargetFolder);
            Assert.Equal(new Guid("0b0e4ad2-8f0e-4c55-9d5c-7f6a3c2f1e11"), restored.Id);
            Assert.False(restored.IsLoggedIn);
        }

        [Fact]
        public void Base64ElementIsReadIntoAStreamTheCallerCanRead()
        {
            // The same Base64 element is decoded by both helpers, and each must return a stream
            // positioned at the start of the four expected bytes.
            using (var reader = XmlReader.Create(new StringReader("<Data>AQIDBA==</Data>")))
            {
                reader.MoveToContent();
                var stream = SerializationUtility.ReadElementContentsAsBaseEncodedBinary(reader, 4);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, new BinaryReader(stream).ReadBytes(4));
            }

            using (var reader = XmlReader.Create(new StringReader("<Data>AQIDBA==</Data>")))
            {
                reader.MoveToContent();
                var stream = XmlHelper.ReadBase64Stream(reader, 4);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, new BinaryReader(stream).ReadBytes(4));
            }
        }

        [Fact]
        public async Task FolderListHoldsTheDrivesFoldersAndNoFiles()
        {
            Directory.CreateDirectory(Path.Combine(this.Drive, "Invoices"));
            Directory.CreateDirectory(Path.Combine(this.Drive, "Scans"));
            // A file at the drive root must not appear in the list, which must contain only the
            // two folders.
            File.WriteAllText(Path.Combine(this.Drive, "notes.txt"), "x");
            var tokens = await this.SignInAsync();
            var action = this.Restore(new SignedInAction(tokens["access_token"], tokens["token_type"], tokens["refresh_token"]));

            var folders = (await action.GetFolderListAsync()).ToList();

            // The names are sorted before comparing, so the order the service returns them in does
            // not matter.
            Assert.Equal(new[] { "Invoices", "Scans" }, folders.Select(f => f.Name).OrderBy(n => n));
            Assert.All(folders, f => Assert.False(string.IsNullOrEmpty(f.Id)));
        }

        [Fact]
        public async Task FolderListReadsEveryPageOfALargeDrive()
        {
            // This creates 201 folders named Folder000 to Folder200. Every one must come back, so
            // the action has to keep reading until the listing is exhausted.
            for (int i = 0; i < 201; i++)
            {
                Directory.CreateDirectory(Path.Combine(this.Drive, "Folder" + i.ToString("000")));
            }

            var tokens = await this.SignInAsync();
            var action = this.Restore(new SignedInAction(tokens["access_token"], tokens["token_type"], tokens["refresh_token"]));

            Assert.Equal(201, (await action.GetFolderListAsync()).Count());
        }

        [Fact]
        public async Task RefusedAccessTokenGivesNoFolderListAndSignsOut()
        {
            // The service never issued this access token, and the refresh token is empty. The
            // settings are also saved to ConfigFile so the test can check that signing out deletes
            // it.
            var action = this.Restore(new SignedInAction("not-issued", "Bearer", string.Empty));
            SaveConfig(action);

            // A refused token produces null, not an exception, and leaves the action signed out
            // with its config file gone.
            Assert.Null(await action.GetFolderListAsync());
            Assert.False(action.IsLoggedIn);
            Assert.False(File.Exists(ConfigFile));
        }

        [Fact]
        public async Task RefreshWithAnIssuedRefreshTokenSignsIn()
        {
            var tokens = await this.SignInAsync();
            // The access token is empty, so the action starts signed out even though it holds a
            // valid refresh token.
            var action = this.Restore(new SignedInAction(string.Empty, string.Empty, tokens["refresh_token"]));
            Assert.False(action.IsLoggedIn);

            // The refresh must also give a usable access token, so the folder list that follows
            // must succeed.
            Assert.True(await action.RefreshClientAsync());

            Assert.True(action.IsLoggedIn);
            Assert.Equal("Bearer", action.TokenType);
            Assert.NotNull(await action.GetFolderListAsync());
        }

        [Fact]
        public async Task RefreshWithARefreshTokenNotIssuedFailsAndSignsOut()
        {
            var tokens = await this.SignInAsync();
            // The access token here is valid, so the failure and the sign-out can only come from
            // the unissued refresh token.
            var action = this.Restore(new SignedInAction(tokens["access_token"], tokens["token_type"], "not-issued"));
            SaveConfig(action);

            Assert.False(await action.RefreshClientAsync());

            Assert.False(action.IsLoggedIn);
            Assert.False(File.Exists(ConfigFile));
        }

        [Fact]
        public void ResetTokenSignsOutAndDeletesTheConfigFile()
        {
            // No request is made, so tokens the service never issued are enough to show that
            // ResetToken clears the state and the file.
            var action = this.Restore(new SignedInAction("access", "Bearer", "refresh"));
            SaveConfig(action);

            action.ResetToken();

            Assert.False(action.IsLoggedIn);
            // After a reset, TokenType is an empty string, not null.
            Assert.Equal(string.Empty, action.TokenType);
            Assert.False(File.Exists(ConfigFile));
        }

        private static void SaveConfig(OneDriveActionImpl action)
        {
            // The ApplicationData folder under the redirected config home does not exist at first,
            // so it is created before saving.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            action.Save(ConfigFile);
            Assert.True(File.Exists(ConfigFile));
        }

        /// <summary> Saves the action's settings file and restores it as the host does </summary>
        private OneDriveActionImpl Restore(OneDriveActionImpl action)
        {
            // Copying into a plain OneDriveActionImpl saves the base type's settings. The factory
            // then builds the returned object from that file, so tests work on what the host would
            // load.
            new OneDriveActionImpl(action).Save(this.SettingsFile);
            return (OneDriveActionImpl)new ActionFactory().Create(ActionFactory.OneDriveActionGuid, this.SettingsFile);
        }

        /// <summary> The sign-in window's token exchange for an authorization code </summary>
        private async Task<Dictionary<string, string>> SignInAsync()
        {
            using (var client = new HttpClient())
            {
                // These are the fields of an authorization_code grant. The service accepts
                // "code-1" and answers with JSON holding access_token, token_type and
                // refresh_token.
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = GraphConfig.ClientId,
                    ["redirect_uri"] = GraphConfig.RedirectUri,
                    ["code"] = "code-1",
                    ["grant_type"] = "authorization_code",
                });
                var response = await client.PostAsync(GraphConfig.LoginUrl + "/v2.0/token", form);
                // A failed exchange throws here, so a test fails before it builds an action from
                // missing tokens.
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary> Sets the tokens that only sign-in and the settings file set in the program </summary>
        private class SignedInAction : OneDriveActionImpl
        {
            /// <summary>
            /// The base parameterless constructor runs first. The three token values are then
            /// assigned on top of whatever defaults it sets.
            /// </summary>
            public SignedInAction(string accessToken, string tokenType, string refreshToken)
            {
                this.AccessToken = accessToken;
                this.TokenType = tokenType;
                this.RefreshToken = refreshToken;
            }
        }
    }
}
