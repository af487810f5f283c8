/*
 * Uploads queued local files to a OneDrive folder, signing in through a modal login window that
 * hands back an access token and token type. Callers queue files with AddFile and then call
 * DoAction, which signs in first when no client exists and then uploads each file in turn through
 * ExecSendDataAsync. ExecSendDataAsync finds or creates the target folder, and SearchRename picks
 * a name that no file there already uses. The token pair and the client are shared state: Login
 * saves the token pair to a file under AppData, ReadXml rebuilds the client from a stored pair,
 * and ResetToken clears both and deletes the file whenever sign-in or folder listing fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Controls;
using System.Net.Http;


using Microsoft.OneDrive.Sdk;
using Microsoft.Graph;
using System.ComponentModel;

using Mivolix.Action;
using OneDriveAction.Properties;

namespace Mivolix.OneDriveAction2
{
    /// <summary>
    /// Save passes this type to XmlSerializer, so this attribute names the root element, and
    /// WriteXml writes everything inside it.
    /// </summary>
    [XmlRoot("OneDriveAction")]
    public class OneDriveActionImpl : IXmlSerializable, IAction
    {
        /// <summary>
        /// The login window fills these, WriteXml stores them encrypted and BearerAuthProvider
        /// sends them; an empty string means there is no token.
        /// </summary>
        public string AccessToken = String.Empty;
        public string TokenType = String.Empty;
        /// <summary>
        /// GetFolderListAsync returns one of these for each folder directly under the drive root.
        /// </summary>
        public class OneDriveDirectoryInfo
        {
            public string Name { get; set; }
            public string Id { get; set; }
        }
        /// <summary>
        /// Each new instance gets a fresh Id, which ReadXml replaces when it reads a stored Id
        /// element.
        /// </summary>
        public OneDriveActionImpl()
        {
            Id = Guid.NewGuid();
        }


        /// <summary>
        /// A null value means not signed in. Login sets it after the root fetch succeeds, ReadXml
        /// sets it from a stored token pair, and ResetToken clears it.
        /// </summary>
        private OneDriveClient mClient = null;
        public bool IsLoggedIn
        {
            get
            {
                return mClient != null;
            }
        }

        /// <summary>
        /// The folder is created on every call, so Save can always write the file; CreateDirectory
        /// does nothing if the folder already exists.
        /// </summary>
        private string GetTokenFilePath()
        {
            String filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringResolver.ResolveString(1734754735));
            Directory.CreateDirectory(filepath);
            return Path.Combine(filepath, StringResolver.ResolveString(1734754773));
        }

        /// <summary>
        /// Lists only the root's direct child folders, following NextPageRequest until it is null.
        /// It returns an empty list when there are none, and null when not signed in or when any
        /// call throws.
        /// </summary>
        public async Task<IEnumerable<OneDriveDirectoryInfo>> GetFolderListAsync()
        {
            try
            {
                List<OneDriveDirectoryInfo> items = new List<OneDriveDirectoryInfo>();
                if (mClient != null)
                {
                    IItemChildrenCollectionPage rootContents = await mClient.Drive.Root.Children.Request().GetAsync();
                    while (rootContents != null)
                    {
                        foreach (Microsoft.OneDrive.Sdk.Item item in rootContents)
                        {
                            // Children without a folder facet, a name or an id are skipped.
                            if (item.Folder != null && !String.IsNullOrEmpty(item.Name) && !String.IsNullOrEmpty(item.Id))
                                items.Add(new OneDriveDirectoryInfo() { Name = item.Name, Id = item.Id });
                        }
                        rootContents = rootContents.NextPageRequest == null ? null : await rootContents.NextPageRequest.GetAsync();
                    }
                    return items;
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                // Any failure, such as a rejected token, signs the user out and deletes the stored
                // token, so the caller must log in again.
                ResetToken();
            }
            return null;
        }

        /// <summary>
        /// Exceptions are swallowed so this can be called from catch blocks without throwing again.
        /// </summary>
        public void ResetToken()
        {
            try
            {
                mClient = null;
                AccessToken = String.Empty;
                TokenType = String.Empty;
                if (System.IO.File.Exists(GetTokenFilePath()))
                {
                    System.IO.File.Delete(GetTokenFilePath());
                }
            }
            catch
            {
            }
        }


        public void Logout()
        {
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
            }));
        }

        /// <summary>
        /// Login always begins by resetting, so a cancelled or failed login ends with mClient null.
        /// Dispatcher.Invoke runs the dialog synchronously on the UI thread, so bExec and the token
        /// fields are set before the code after it runs.
        /// </summary>
        public async Task Login()
        {
            try
            {
                // ログアウト
                ResetToken();
                bool bExec = false;
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    LoginWindow w = new LoginWindow();
                    w.Owner = Application.Current.MainWindow;

                    System.Diagnostics.Debug.WriteLine("OneDriveActionImpl:" + Application.Current.MainWindow.Width + " - " + w.Width);
                    // Centres the dialog over the main window: with the main window at Left 100
                    // and Width 800, a dialog 400 wide gets Left 100 + (800 - 400) / 2 = 300.
                    w.Left = Application.Current.MainWindow.Left + ((Application.Current.MainWindow.Width - w.Width) / 2);
                    w.Top = Application.Current.MainWindow.Top + ((Application.Current.MainWindow.Height - w.Height) / 2);

                    w.BrowserControl.AccessToken = AccessToken;
                    w.BrowserControl.TokenType = TokenType;

                    // Only a true dialog result goes on to build a client. The token pair is read
                    // back from the browser control either way.
                    bExec = (bool)w.ShowDialog();
                    AccessToken = w.BrowserControl.AccessToken;
                    TokenType = w.BrowserControl.TokenType;

                }));
                if (!bExec)
                    return;

                try
                {
                    var authenticationProvider = new BearerAuthProvider(AccessToken, TokenType);
                    mClient = new OneDriveClient(authenticationProvider);
                    // Fetching the root checks the token against the service. A null root becomes
                    // an exception so that the same catch resets the state, and the token is saved
                    // only after this check succeeds.
                    Item rootItem = await mClient.Drive.Root.Request().GetAsync();
                    if (rootItem == null)
                        throw new ArgumentException();
                    Save(GetTokenFilePath());
                }
                catch (Exception)
                {
                    ResetToken();
                }
            }
            catch (Exception)
            {
                ResetToken();
            }
        }

        /// <summary>
        /// A path relative to the drive root; backslashes are allowed, and empty means the root
        /// itself. WriteXml persists it.
        /// </summary>
        public String TargetFolder { get; set; }
        /// <summary>
        /// Collects the names of files in the parent, across all pages and ignoring folders. It
        /// then inserts a numbered part, made of two resolved strings around i, before the last dot
        /// until the name is unused. For "scan.pdf", dot is 4, so the part goes between "scan" and
        /// ".pdf".
        /// </summary>
        private async Task<string> SearchRename(IItemRequestBuilder parentItemBuilder, string filename)
        {
            IItemChildrenCollectionPage page = await parentItemBuilder.Children.Request().GetAsync();
            // OneDrive's names ignore case
            HashSet<string> filenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (page != null)
            {
                foreach (Microsoft.OneDrive.Sdk.Item item in page)
                {
                    // A folder with the same name does not force a rename, because only file names
                    // are collected.
                    if (item.File != null)
                        filenames.Add(item.Name);
                }
                page = page.NextPageRequest == null ? null : await page.NextPageRequest.GetAsync();
            }

            string newfilename = filename;
            // A name without an extension gets the number at its end
            int dot = filename.LastIndexOf('.') < 0 ? filename.Length : filename.LastIndexOf('.');
            for (int i = 1; ; i++)
            {
                if (!filenames.Contains(newfilename))
                    break;

                newfilename = filename.Insert(dot, StringResolver.ResolveString(1734754680) + i.ToString() + StringResolver.ResolveString(1734754703));
                // When i reaches int.MaxValue, the name gets a timestamp in a resolved format
                // instead and the loop stops, so i never wraps around.
                if (i == int.MaxValue)
                {
                    newfilename = filename.Insert(dot, DateTime.Now.ToString(StringResolver.ResolveString(1734754711)));
                    break;
                }
            }

            return newfilename;
        }

        /// <summary>
        /// The message is the localized upload-failure text, a newline, and then the exception's
        /// own message.
        /// </summary>
        private string GetErrorMessage(Exception ex)
        {
            return Resources.Message_Error_UploadFail + Environment.NewLine + ex.Message;
        }

        /// <summary>
        /// DoAction waits on this task, so anything it throws reaches DoAction wrapped in an
        /// AggregateException.
        /// </summary>
        private async Task<bool> ExecSendDataAsync(IFileInfo fileInfo)
        {
            IItemRequestBuilder dirItemBuilder = mClient.Drive.Root;
            if (!String.IsNullOrEmpty(TargetFolder))
            {
                // ターゲットフォルダの探索
                String relativepath = TargetFolder.Replace('\\', '/');

                Microsoft.OneDrive.Sdk.Item item = null;
#pragma warning disable CA1031 // 一般的な例外型はキャッチしません
                // A failed lookup, such as a missing folder, leaves item null, which leads to the
                // create step below.
                try
                {
                    item = await mClient.Drive.Root.ItemWithPath(relativepath).Request().GetAsync();
                }
                catch (Exception) { }
#pragma warning restore CA1031 // 一般的な例外型はキャッチしません

                if (item == null)
                {
                    // アップロード先のフォルダが見つからない場合、作成する
#pragma warning disable CA1031 // 一般的な例外型はキャッチしません
                    Microsoft.OneDrive.Sdk.Item directoryItem = new Microsoft.OneDrive.Sdk.Item
                    {
                        Folder = new Microsoft.OneDrive.Sdk.Folder()
                    };

                    try
                    {
                        // Creating an item with a Folder facet at the path makes the folder there.
                        // If this fails, the upload stops with DirectoryNotFoundException.
                        item = await mClient.Drive.Root.ItemWithPath(relativepath).Request().CreateAsync(directoryItem);
                    }
                    catch
                    {
                        throw new DirectoryNotFoundException();
                    }
#pragma warning restore CA1031 // 一般的な例外型はキャッチしません
                }

                if (item != null)
                {
                    // Later requests address the folder by its id rather than by its path.
                    dirItemBuilder = mClient.Drive.Items[item.Id];
                }
            }

            try
            {
                // フォルダ指定
                var filename = await SearchRename(dirItemBuilder, Path.GetFileName(fileInfo.FileName));
                // The file is uploaded under the name from SearchRename, so it does not replace an
                // existing file. The local stream is opened read-only and is disposed once the PUT
                // completes.
                using (FileStream fileStream = new FileStream(fileInfo.FileName, FileMode.Open, FileAccess.Read))
                {
                    await dirItemBuilder.ItemWithPath(filename).Content.Request().PutAsync<Microsoft.OneDrive.Sdk.Item>(fileStream);
                }
            }
            catch (AggregateException aEx)
            {
                // Only the inner exception's message goes into the ActionException.
                throw new ActionException(GetErrorMessage(aEx.InnerException));
            }
            return true;
        }



        /// <summary>
        /// AddFile fills this queue, and DoAction empties it by replacing it in its finally block.
        /// </summary>
        private List<IFileInfo> mFiles = new List<IFileInfo>();
        public void AddFile(IFileInfo fileInfo)
        {
            mFiles.Add(fileInfo);
        }


        /// <summary>
        /// Runs synchronously: it blocks on Login and on each upload with Wait. An empty queue
        /// returns at once without signing in.
        /// </summary>
        public void DoAction()
        {
            if (mFiles.Count == 0)
            {
                return;
            }

            // Clears any earlier Cancel so that it does not stop this run.
            bCanceled = false;
            if (String.IsNullOrEmpty(TargetFolder))
            {
                // A null folder becomes empty, which ExecSendDataAsync treats as the drive root.
                TargetFolder = String.Empty;
            }

            Task<bool> retTask;

            if (mClient == null)
            {
                // If the user cancels or sign-in fails, mClient stays null, and the check below
                // turns that into an ActionException.
                Login().Wait();
            }
#pragma warning disable CA1031 // 一般的な例外型はキャッチしません
            // エラーメッセージは外に出したい
            try
            {
                if (mClient == null)
                {
                    throw new OperationCanceledException();
                }

                int index = 0;
                foreach (IFileInfo fileInfo in mFiles)
                {
                    retTask = ExecSendDataAsync(fileInfo);
                    retTask.Wait();
                    index += 1;
                    if (ProgressChanged != null)
                    {
                        // Integer percent of files done: with 3 files, the second gives 2 * 100 /
                        // 3 = 66, and the last always gives 100.
                        var progressPercentage = (index * 100) / mFiles.Count;
                        ProgressChanged(this, new ProgressChangedEventArgs(progressPercentage, Path.GetFileName(fileInfo.FileName)));
                    }

                    // Cancel is checked only after a file finishes and its progress is reported,
                    // so the upload in progress always completes.
                    if (bCanceled)
                        break;
                }
            }
            catch (OperationCanceledException oEx)
            {
                throw new ActionException(GetErrorMessage(oEx), oEx);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                throw new ActionException(GetErrorMessage(uaEx), uaEx);
            }
            catch (NotSupportedException nsEx)
            {
                throw new ActionException(GetErrorMessage(nsEx), nsEx);
            }
            catch (IOException ioEx)
            {
                throw new ActionException(GetErrorMessage(ioEx), ioEx);
            }
            catch (AggregateException aEx)
            {
                // The message comes from the inner exception, while the whole aggregate is kept as
                // the ActionException's inner exception.
                throw new ActionException(GetErrorMessage(aEx.InnerException), aEx);
            }
            finally
            {
                // 一度JobActionを発行したら全て出力されるので、
                // ジョブ作成の都度実際の処理ファイル情報は再生成される想定
                mFiles = new List<IFileInfo>();
            }
#pragma warning restore CA1031 // 一般的な例外型はキャッチしません
        }

        public Guid Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// XmlSerializer calls WriteXml for this type. Nothing is written while signed out;
        /// otherwise the file is overwritten.
        /// </summary>
        public void Save(String fileName)
        {
            if (mClient != null)
            {
                XmlSerializer xs = new XmlSerializer(typeof(OneDriveActionImpl));
                using (StreamWriter sw = new StreamWriter(fileName))
                {
                    xs.Serialize(sw, this);
                }
            }
        }


        public void SetParameter(String name, object value)
        {
        }

        /// <summary>
        /// A fixed GUID, parsed from a resolved string on each read.
        /// </summary>
        public Guid TypeId
        {
            get
            {
                return new Guid(StringResolver.ResolveString(1734755075));
            }
        }

#pragma warning disable 0067
        public event ProgressChangedEventHandler ProgressChanged;
#pragma warning restore 0067

        // キャンセルフラグ
        private bool bCanceled = false;
        /// <summary>
        /// Sets the flag that DoAction reads after each file; it always returns true.
        /// </summary>
        public bool Cancel()
        {
            bCanceled = true;
            return bCanceled;
        }

        /// <summary>
        /// Returning null follows the usual IXmlSerializable pattern.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Maps element names to handlers, each of which reads one element's content, and passes
        /// the map to XmlHelper.ReadWithHandlers together with a resolved name.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            Dictionary<String, VoidCallback> handlers = new Dictionary<String, VoidCallback>();
            Version v = new Version(StringResolver.ResolveString(1734754799));
            // The element WriteXml writes first is read and its value discarded.
            handlers.Add(StringResolver.ResolveString(1734754805), () => { reader.ReadElementContentAsString(); });
            handlers.Add(StringResolver.ResolveString(1734754311), () => { Name = reader.ReadElementContentAsString(); });
            handlers.Add(StringResolver.ResolveString(1734754316), () => { Id = new Guid(reader.ReadElementContentAsString()); });
            handlers.Add(StringResolver.ResolveString(1734754323), () => { TargetFolder = reader.ReadElementContentAsString(); });
            // WriteXml stores the token through StringCipher, so a non-empty one is decrypted as it is read.
            handlers.Add(StringResolver.ResolveString(1734754336), () => { AccessToken = reader.ReadElementContentAsString(); if (AccessToken.Length > 0) AccessToken = StringCipher.Decrypt(AccessToken, StringResolver.ResolveString(1734754648)); });
            handlers.Add(StringResolver.ResolveString(1734754366), () => { TokenType = reader.ReadElementContentAsString(); if (TokenType.Length > 0) TokenType = StringCipher.Decrypt(TokenType, StringResolver.ResolveString(1734754648)); });
            XmlHelper.ReadWithHandlers(reader, handlers, StringResolver.ResolveString(1734754382));

            // The client is rebuilt only when both parts of the token are non-empty. Unlike Login,
            // this makes no service call to check the token.
            if (!String.IsNullOrEmpty(AccessToken) && !String.IsNullOrEmpty(TokenType))
            {
                var authenticationProvider = new BearerAuthProvider(AccessToken, TokenType);
                mClient = new OneDriveClient(authenticationProvider);
            }
        }



        /// <summary>
        /// A null writer writes nothing. The two token elements go through StringCipher with the
        /// same resolved key that ReadXml decrypts with.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            if (writer == null)
                return;

            writer.WriteElementString(StringResolver.ResolveString(1734754805), StringResolver.ResolveString(1734754407));
            writer.WriteElementString(StringResolver.ResolveString(1734754311), Name);
            writer.WriteElementString(StringResolver.ResolveString(1734754323), TargetFolder);
            writer.WriteElementString(StringResolver.ResolveString(1734754316), Id.ToString(StringResolver.ResolveString(1734754412)));
            StringCipher.WriteEncryptedElement(writer, StringResolver.ResolveString(1734754336), AccessToken, StringResolver.ResolveString(1734754648));
            StringCipher.WriteEncryptedElement(writer, StringResolver.ResolveString(1734754366), TokenType, StringResolver.ResolveString(1734754648));
        }

        /// <summary>
        /// Puts the token on every request: the token type is the Authorization scheme and the
        /// access token is its parameter, so "bearer" and "abc" give "Authorization: bearer abc".
        /// </summary>
        private class BearerAuthProvider : Microsoft.Graph.IAuthenticationProvider
        {
            string mAccessToken = "";
            string mTokenType = "";
            public BearerAuthProvider(String accessToken, String tokenType)
            {
                mAccessToken = accessToken;
                mTokenType = tokenType;
            }

            public async Task AuthenticateRequestAsync(HttpRequestMessage request)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(this.mTokenType, this.mAccessToken);
            }
        }
    }
}
