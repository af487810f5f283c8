/*
 * Uploads queued document files to a user's OneDrive through a Microsoft Graph client and keeps
 * the sign-in details between runs. Files are queued with AddFile, and DoAction signs in if no
 * client exists, then passes each file to Upload. Upload refreshes the token, finds or creates the
 * target folder, picks a free file name and sends the content either in one request or through a
 * chunked upload session. The credentials are shared state: Login fills them from a login window,
 * Save writes them through WriteXml to a config file in the roaming application data folder, and
 * ReadXml restores them and rebuilds the client. Progress is reported through ProgressChanged as a
 * percentage of the whole queue, Cancel sets a flag that the upload path checks, and each failure
 * that drops the session calls ResetToken, which also deletes the config file.
 */
namespace Mivolix.DocumentCapture.Action
{
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using Microsoft.Graph;
    using Newtonsoft.Json.Linq;
    using Mivolix.Action;
    using OneDriveAction.Properties;
    using Resource = OneDriveAction.Properties.Resources;
    using System;

    /// <summary>
    /// One Drive Action Impl
    /// </summary>
    [XmlRoot("OneDriveAction")]
    public class OneDriveActionImpl : IAction, IXmlSerializable
    {
        /// <summary> GraphServiceClient </summary>
        GraphServiceClient graphClient;

        /// <summary> Access Token </summary>
        string accessToken ;

        /// <summary> Refresh Token </summary>
        string refreshToken;

        /// <summary> Token Type </summary>
        string tokenType;

        /// <summary> Code </summary>
        string code;

        /// <summary> Target Folder </summary>
        string targetFolder;

        /// <summary> Progress status </summary>
        int uploadedProgressStatus;

        /// <summary> Uploaded file count (Use to set progress status) </summary>
        int uploadedFileCount;

        /// <summary> Cancel flag </summary>
        bool cancelFlag;

        /// <summary> File List </summary>
        private List<IFileInfo> fileList = new List<IFileInfo>();

        /// <summary> id </summary>
        private Guid id;

        /// <summary> Name of this action </summary>
        private string name;

        /// <summary> Progress changed event handler </summary>
        private System.ComponentModel.ProgressChangedEventHandler progressChangedEventHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="OneDriveActionImpl"/> class.
        /// </summary>
        public OneDriveActionImpl()
        {
            // Each new instance gets its own Id, and the credentials start as empty strings rather
            // than null, so the Length and IsNullOrEmpty checks in ReadXml, Login and DoAction
            // work before any sign-in.
            this.Id = Guid.NewGuid();
            this.AccessToken = string.Empty;
            this.TokenType = string.Empty;
            this.RefreshToken = string.Empty;
            this.Code = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OneDriveActionImpl"/> class.
        /// </summary>
        /// <param name="action">Action object</param>
        public OneDriveActionImpl(OneDriveActionImpl action)
        {
            // Copies the settings and credentials but not the Graph client, the queue, the
            // counters or the progress handlers, so the copy reports IsLoggedIn false until Login
            // or ReadXml builds a client.
            this.Name = action.Name;
            this.Id = action.Id;
            this.AccessToken = action.AccessToken;
            this.TokenType = action.TokenType;
            this.RefreshToken = action.RefreshToken;
            this.Code = action.Code;
            this.TargetFolder = action.TargetFolder;
        }

        /// <summary>
        /// Whether the user is logged in or not
        /// </summary>
        public bool IsLoggedIn
        {
            // True only while a client object exists (set by Login, RefreshClientAsync or
            // ReadXml); no request is made here, so an expired token still reads as logged in.
            get { return this.graphClient != null; }
        }

        /// <summary>
        /// Gets or sets Access Token
        /// </summary>
        /// <value>Access Token</value>
        protected string AccessToken
        {
            get { return this.accessToken; }
            set { this.accessToken = value; }
        }

        /// <summary>
        /// Gets or sets Refresh Token
        /// </summary>
        /// <value>Refresh Token</value>
        protected string RefreshToken
        {
            get { return this.refreshToken; }
            set { this.refreshToken = value; }
        }

        /// <summary>
        /// Gets or sets Token Type
        /// </summary>
        /// <value>Token Type</value>
        public string TokenType
        {
            get { return this.tokenType; }
            set { this.tokenType = value; }
        }

        /// <summary>
        /// Gets or sets Code
        /// </summary>
        /// <value>Code</value>
        public string Code
        {
            get { return this.code; }
            set { this.code = value; }
        }

        /// <summary>
        /// Gets or sets target folder
        /// </summary>
        /// <value>target folder</value>
        public string TargetFolder
        {
            get { return this.targetFolder; }
            set { this.targetFolder = value; }
        }

        /// <summary>
        /// Gets or sets uploaded progress status
        /// </summary>
        /// <value>uploaded progress status</value>
        public int UploadedProgressStatus
        {
            get { return this.uploadedProgressStatus; }
            set { this.uploadedProgressStatus = value; }
        }

        /// <summary>
        /// Gets or sets the uploaded file count
        /// </summary>
        /// <value> Uploaded file count (Use to set progress status)</value>
        public int UploadedFileCount
        {
            get { return this.uploadedFileCount; }
            set { this.uploadedFileCount = value; }
        }

        /// <summary>
        /// Get the configuration file path
        /// </summary>
        /// <returns>Configuration file path</returns>
        private string GetConfigFilePath()
        {
            // The folder sits under the roaming ApplicationData path; CreateDirectory does nothing
            // when the folder already exists, so every caller can rely on it existing.
            String path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"OneDriveAction");

            System.IO.Directory.CreateDirectory(path);

            return Path.Combine(path, @"oneDrive.config");
        }

        /// <summary>
        /// Get the directory list
        /// </summary>
        /// <returns>Directory list</returns>
        public async Task<IEnumerable<OneDriveDirectoryInfo>> GetFolderListAsync()
        {
            // Returns only the folders directly under the drive root, not nested ones; null means
            // not logged in or a failed request, which callers must tell apart from an empty list.
            try
            {
                List<OneDriveDirectoryInfo> dirs = new List<OneDriveDirectoryInfo>();

                if (this.graphClient == null)
                {
                    return null;
                }

                // This first request uses the current token, so an expired access token fails here
                // and reaches the catch below.
                var children = await this.graphClient.Me.Drive.Root.Children.Request().GetAsync();

                while (children != null)
                {
                    foreach(var item in children)
                    {
                        // Files and entries lacking a name or id are skipped, so every returned
                        // entry has both values set.
                        if (item.Folder != null
                            && !string.IsNullOrEmpty(item.Name)
                            && !string.IsNullOrEmpty(item.Id))
                        {
                            dirs.Add(new OneDriveDirectoryInfo { Name = item.Name, Id = item.Id });
                        }
                    }

                    // Graph returns children in pages, so the loop follows NextPageRequest until
                    // it is null, collecting folders from every page.
                    children = children.NextPageRequest == null ? null : await children.NextPageRequest.GetAsync();
                }

                return dirs;
            }
            catch (Exception)
            {
                // Any failure, including a rejected token, signs the user out and deletes the
                // saved config file before returning null.
                this.ResetToken();
                return null;
            }
        }

        /// <summary>
        /// Reset Access Token
        /// </summary>
        public void ResetToken()
        {
            // Clears the client, access token and token type but keeps RefreshToken and Code, then
            // deletes the config file; errors from the file step are ignored, so the in-memory
            // state is cleared either way.
            try
            {
                this.graphClient = null;
                this.AccessToken = string.Empty;
                this.TokenType = string.Empty;

                if (System.IO.File.Exists(GetConfigFilePath()))
                {
                    System.IO.File.Delete(GetConfigFilePath());
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Access Token Obtain Processing
        /// </summary>
        public async Task Login()
        {
            try
            { 
                // Clearing first means a cancelled or failed login leaves no client and no saved
                // config behind.
                ResetToken();

                bool login = false;
                // The login window has to run on the WPF UI thread, so Dispatcher.Invoke runs it
                // there and blocks this caller until the modal dialog closes; the local flag
                // carries the outcome out of the lambda.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var window = new Mivolix.Action.OneDrive.LoginForm(GraphConfig.ClientId);
                    window.ShowDialog();

                    if (window.Result)
                    {
                        this.AccessToken = window.AccessToken;
                        this.TokenType = window.TokenType;
                        this.RefreshToken = window.RefreshToken;
                        this.Code = window.Code;
                    }

                    // AccessToken was emptied by ResetToken just above, so it is non-empty only if
                    // the window returned a token.
                    if (!string.IsNullOrEmpty(this.AccessToken))
                    {
                        login = true;
                    }
                });

                // A cancelled login returns without a message and leaves graphClient null, which
                // DoAction turns into an OperationCanceledException.
                if (!login)
                {
                    return;
                }

                this.graphClient = createClient(this.TokenType, this.AccessToken);

                // A test request checks the new token before anything is saved; a null result is
                // turned into an exception so it takes the same failure path as a rejected
                // request.
                var driveItem = await this.graphClient.Drive.Root.Request().GetAsync();

                if(driveItem == null)
                {
                    throw new ArgumentException();
                }
                // The credentials are written to the config file only after the test request
                // succeeds.
                this.Save(this.GetConfigFilePath());
            }
            catch (Exception)
            {
                // Every failure shows a message and signs out; the exception is not rethrown, so
                // callers learn the outcome from IsLoggedIn or graphClient.
                System.Windows.MessageBox.Show(Resource.String_LoginFailed, "OneDrive", System.Windows.MessageBoxButton.OK);
                ResetToken();
            }
        }

        /// <summary>
        /// Get the file name
        /// Since overwriting an existing file is not permitted, check the file name and add a number etc. to make it available
        /// </summary>
        /// <param name="targetItem">Item</param>
        /// <param name="filePath">File path</param>
        /// <returns>File path</returns>
        private async Task<string> GetFileName(IDriveItemRequestBuilder targetItem, string filePath)
        {
            // Gathers the names of all files in the target folder across every page, then adds a
            // number before the extension until the name is free. For example, if scan.pdf and
            // scan(1).pdf exist, the result is scan(2).pdf. Returns null on any error.
            try
            {
                var children = await targetItem.Children.Request().GetAsync();

                // OneDrive's names ignore case
                HashSet<string> items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                while (children != null)
                {
                    foreach(var item in children)
                    {
                        if(item.File != null)
                        {
                            // Only files are collected, so a folder with the same name does not
                            // count as a clash.
                            items.Add(item.Name);
                        }
                    }

                    children = children.NextPageRequest == null ? null : await children.NextPageRequest.GetAsync();
                }

                string fileName = filePath;

                int i = 1;

                // A name without an extension gets the number at its end
                int dot = filePath.LastIndexOf('.') < 0 ? filePath.Length : filePath.LastIndexOf('.');

                while(items.Contains(fileName))
                {
                    // Each try starts again from the original name, so numbers replace one another
                    // rather than piling up, as in scan(2).pdf rather than scan(1)(2).pdf.
                    fileName = filePath.Insert(dot, "(" + i.ToString()+ ")");

                    // After int.MaxValue tries, a timestamp is inserted instead of a number and
                    // the loop stops without checking that name against the list.
                    if(i == int.MaxValue)
                    {
                        fileName = filePath.Insert(dot, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff"));
                        break;
                    }

                    i++;
                }

                return fileName;
            }
            catch(Exception e)
            {
                // The error is only written to the console, and the method goes on to return null.
                System.Console.WriteLine(e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Refresh the graph client
        /// </summary>
        public async Task<bool> RefreshClientAsync()
        {
            // Sends a refresh_token grant to GraphConfig.LoginUrl plus "/v2.0/token" with the
            // client id, redirect URI, saved code and refresh token, stores the three returned
            // values and swaps in a new client. Any failure ends in ResetToken and false. The new
            // tokens are kept only in memory here.
            try
            {
                using (var httpClient = new HttpClient())
                {
                    try
                    {
                        string url = GraphConfig.LoginUrl + "/v2.0/token";

                        var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["client_id"] = GraphConfig.ClientId,
                        ["redirect_uri"] = GraphConfig.RedirectUri,
                        ["code"] = this.Code,
                        ["refresh_token"] = this.RefreshToken
                    });
                        var response = await httpClient.PostAsync(url, content);

                        try
                        {
                            // A non-success status becomes an exception that the inner catch
                            // handles, which leads to ResetToken and false.
                            response.EnsureSuccessStatusCode();
                        }
                        catch (Exception e)
                        {
                            throw new Exception(e.ToString());
                        }

                        var jsonResponse = JObject.Parse(await response.Content.ReadAsStringAsync());
                        // GetValue returns null for a missing field, so a response without one of
                        // these three fields throws here and takes the same failure path.
                        this.AccessToken = jsonResponse.GetValue("access_token").ToString();
                        this.RefreshToken = jsonResponse.GetValue("refresh_token").ToString();
                        this.TokenType = jsonResponse.GetValue("token_type").ToString();

                        // Regenerate request builder using new access token and refresh token
                        var tempClient = createClient(this.TokenType, this.AccessToken);
                        // The new client must pass a test request before it replaces graphClient;
                        // if it fails, the old client stays until ResetToken clears it just below.
                        await tempClient.Me.Drive.Root.Children.Request().GetAsync();
                        this.graphClient = tempClient;
                        return true;
                    }
                    catch (Exception)
                    {

                    }
                }
                // Reached only when the inner try failed, so the user is signed out and the config
                // file is deleted.
                this.ResetToken();
                return false;
            }
            catch (Exception)
            {

            }

            // Reached only if creating or disposing the HttpClient throws.
            return false;
        }
        /// <summary>
        /// Upload a file
        /// </summary>
        /// <param name="fileInfo">file info</param>
        /// <param name="progressChanged">progress change event handler</param>
        /// <param name="fileCount">file count</param>
        /// <returns>true :success, false :failed</returns>
        private async Task<bool> Upload(IFileInfo fileInfo, System.ComponentModel.ProgressChangedEventHandler progressChanged, int fileCount)
        {
            // Sends one file and reports progress across the queue. It returns false when the
            // upload fails at the service or is cancelled, and throws when the refresh, the folder
            // creation or any other step fails.
            IDriveItemRequestBuilder targetItem = null;

            // Incremented first, so during upload it is the 1-based position of this file in the
            // queue; the percentages below use it.
            this.UploadedFileCount++;

            // Update the graph client; a refused refresh signs out
            if (!await this.RefreshClientAsync())
            {
                // This throw sits outside the try below, so DoAction receives it wrapped in an
                // AggregateException from Result and reports it as an ActionException.
                throw new UnauthorizedAccessException();
            }

            var item = this.graphClient.Me.Drive.Root;

            if (!string.IsNullOrEmpty(this.TargetFolder))
            {
                // Backslashes become forward slashes so a path such as Scans\Invoices is read by
                // ItemWithPath as a path under the drive root.
                string targetPath = this.TargetFolder.Replace(@"\", "/");
                DriveItem tmpItem = null;

                try
                {
                    // The lookup runs on a pool task while this thread polls every 100 ms; when
                    // the lookup fails, including when the folder doesn't exist, tmpItem stays
                    // null and the folder is created below.
                    Task t = Task.Run(async () =>
                    {
                        tmpItem = await item.ItemWithPath(targetPath).Request().GetAsync();
                    });
                    while (!t.IsCompleted)
                    {
                        Thread.Sleep(100);
                    }
                }
                catch (Exception iEx)
                {
                    System.Windows.MessageBox.Show(iEx.ToString());
                }

                if (tmpItem == null)
                {
                    // A DriveItem with an empty Folder facet asks Graph to create a folder rather
                    // than a file.
                    var folderItem = new DriveItem
                    {
                        Folder = new Microsoft.Graph.Folder { },
                    };

                    try
                    {
                        
                        var createdItem = await item.ItemWithPath(targetPath)
                            .Request()
                            .CreateAsync(folderItem);

                        tmpItem = createdItem;

                        if (createdItem != null)
                        {
                            // From here on the folder is addressed by its item id instead of by
                            // path.
                            item = this.graphClient.Me.Drive.Items[createdItem.Id];
                        }
                    }
                    catch (Exception iEx)
                    {
                        System.Windows.MessageBox.Show(iEx.ToString());
                        // DirectoryNotFoundException derives from IOException, so a failed folder
                        // creation reaches DoAction as an upload failure after the message box.
                        throw new DirectoryNotFoundException();
                    }
                }
                else
                {
                    item = this.graphClient.Me.Drive.Items[tmpItem.Id];
                }
            }

            // When TargetFolder is empty, item is still the drive root, so files go to the top
            // level.
            targetItem = item;

            try
            {
                // Only the file's own name is passed, so the dot search in GetFileName never sees
                // the local directory part.
                string fileName = await this.GetFileName(targetItem, Path.GetFileName(fileInfo.FileName));
                int status = 0;

                using (FileStream fileStream = new FileStream(fileInfo.FileName, FileMode.Open, FileAccess.Read))
                {
                    // The limit is 4,000,000 bytes: smaller files go in a single PUT of the
                    // content, larger ones through an upload session sent in slices.
                    if(4000000 > fileStream.Length) 
                    {
                        // Upload a file smaller than 4 MB
                        await targetItem.ItemWithPath(fileName).Content.Request().PutAsync<DriveItem>(fileStream);
                        // Integer percent of files finished; with 4 files, the third gives 100 * 3
                        // / 4 = 75.
                        status = 100 * this.UploadedFileCount / fileCount;

                        // Invoke the event hander for string progress change display
                        progressChanged?.Invoke(this, new System.ComponentModel.ProgressChangedEventArgs(
                            status, null));
                        this.UploadedProgressStatus = status;

                        // The cancel flag is checked only after this file has been sent; returning
                        // false with the flag set makes DoAction throw OperationCanceledException.
                        if (this.cancelFlag)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Upload a file of 4 MB or more
                        long fileSize = fileStream.Length;
                        double tmpStatus = 0;
                        LargeFileUploadTask<DriveItem> fileUploadTask = null;

                        var uploadSession = await targetItem.ItemWithPath(fileName).CreateUploadSession().Request().PostAsync();
                        // 320 * 1024 * 5 = 1,638,400 bytes per slice, a multiple of 320 KiB, which
                        // Graph upload sessions require for slice sizes.
                        var maxSliceSize = 320 * 1024 * 5;
                        fileUploadTask = new LargeFileUploadTask<DriveItem>(uploadSession, fileStream, maxSliceSize);

                        // Create a progress indicator
                        var progress = new Progress<long>(progressInfo =>
                        {
                            if (progressInfo > 0)
                            {
                                // tmpStatus is the percent of this file's bytes sent so far and is
                                // left unchanged when a report shows 0 bytes.
                                tmpStatus = 100.0 * progressInfo / fileSize;
                            }
                            // This file's share of the whole queue is added to the percent already
                            // stored for earlier files. With 4 files, 2 done (50) and half of the
                            // third sent, tmpStatus is 50, Convert.ToInt32(12.5) rounds to the
                            // even value 12, and 62 is reported.
                            status = Convert.ToInt32(tmpStatus / fileCount);

                            // Invoke the event hander for string progress change display
                            progressChanged?.Invoke(this, new System.ComponentModel.ProgressChangedEventArgs(
                                status + this.UploadedProgressStatus, null));

                            if(this.cancelFlag)
                            {
                                // When cancelling, a request to delete the upload session is
                                // started but not awaited.
                                fileUploadTask?.DeleteSessionAsync();
                            }
                        });

                        try
                        {
                            // The second argument is the number of tries per slice, so a failed
                            // slice is not retried.
                            var uploadResult = await fileUploadTask?.UploadAsync(progress, 1);

                            if (uploadResult.UploadSucceeded)
                            {
                                // On success the stored percent is moved to the count of files
                                // finished, which is the base the next large file adds to.
                                this.UploadedProgressStatus = 100 * this.UploadedFileCount / fileCount;

                                // Invoke the event hander for string progress change display
                                progressChanged?.Invoke(this, new System.ComponentModel.ProgressChangedEventArgs(
                                    this.UploadedProgressStatus, null));
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch(ServiceException)
                        {
                            // A Graph service error gives false, which DoAction reports as an
                            // IOException, or as a cancellation when the cancel flag is set.
                            return false;
                        }
                    }
                }
            }
            catch (Exception iEx)
            {
                // Other errors are wrapped in an ActionException whose message uses the inner
                // exception when there is one, since that often holds the service's own text.
                throw new ActionException(this.GetErrorMessage(iEx.InnerException ?? iEx));
            }

            return true;
        }

        /// <summary>
        /// Get Error Message
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <returns>Error description</returns>
        private string GetErrorMessage(Exception ex)
        {
            // The text is the localized upload failure message, a line break, then the exception's
            // message.
            return Resource.Message_Error_UploadFail + Environment.NewLine + ex.Message;
        }

        /// <summary>
        /// Create a graph client using the Access Token entered in properties (excluding the library of Microsoft's official graph)
        /// </summary>
        public static GraphServiceClient createClient(String tokenType, String accessToken)
        {
            // Each request built by this client gets an Authorization header made from the type
            // and token captured here, so a new token needs a new client, as RefreshClientAsync
            // builds.
            return new GraphServiceClient(
    GraphConfig.GraphUrl,
    new DelegateAuthenticationProvider(async (httpRequestMessage) =>
    {
        httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(tokenType, accessToken);
    })
    );

        }

        /// <summary>
        /// Execute the action process
        /// </summary>
        /// <exception cref="Mivolix.Action.ActionException">It occurs when there is an unexpected exception</exception>
        public void DoAction()
        {
            // An empty queue returns at once without signing in or touching the progress state.
            if (this.fileList.Count == 0)
            {
                return;
            }

            // The flag is reset on each run, so a Cancel from an earlier run does not stop this
            // one.
            cancelFlag = false;

            if (string.IsNullOrEmpty(this.TargetFolder))
            {
                // A null folder becomes an empty string, which Upload treats as the drive root.
                this.TargetFolder = string.Empty;
            }

            if (this.graphClient == null)
            {
                Console.WriteLine("処理DoActionStart : " + Thread.CurrentThread.ManagedThreadId);
                // Blocks until Login completes, including the modal login window it shows on the
                // UI thread.
                Login().Wait();
            }

            try
            {
                if (this.graphClient == null)
                {
                    // A cancelled or failed login leaves no client, and this throw becomes an
                    // ActionException through the first catch below.
                    throw new OperationCanceledException();
                }

                // The file counter starts from zero on each run so that Upload's percentages count
                // only this queue.
                this.UploadedFileCount = 0;

                foreach (IFileInfo file in this.fileList)
                {
                    // Result blocks for each file in order; exceptions thrown in Upload, including
                    // its ActionException, arrive wrapped in an AggregateException and are caught
                    // by the last catch below.
                    var ret = Upload(file, this.progressChangedEventHandler, this.fileList.Count).Result;

                    if (cancelFlag)
                    {
                        // False with the cancel flag set means a cancelled run, and false without
                        // it means a failed upload; a true result keeps the loop going even when
                        // the flag is set.
                        if (!ret)
                        {
                            throw new OperationCanceledException();
                        }
                    }   
                    else if (!ret)
                    {
                        throw new IOException();
                    }
                }
            }
            catch (OperationCanceledException ocex)
            {
                throw new Mivolix.Action.ActionException(this.GetErrorMessage(ocex), ocex);
            }
            catch (UnauthorizedAccessException exAccess)
            {
                throw new Mivolix.Action.ActionException(this.GetErrorMessage(exAccess), exAccess);
            }
            catch (NotSupportedException ex)
            {
                throw new Mivolix.Action.ActionException(this.GetErrorMessage(ex), ex);
            }
            catch (IOException ex)
            {
                throw new Mivolix.Action.ActionException(this.GetErrorMessage(ex), ex);
            }
            catch (AggregateException ex)
            {
                throw new Mivolix.Action.ActionException(this.GetErrorMessage(ex), ex);
            }
            finally
            {
                // The queue is replaced in every outcome, so files have to be added again before
                // another run.
                this.fileList = new List<IFileInfo>();
            }
        }

        /// <summary>
        /// Add a File
        /// </summary>
        /// <param name="fileInfo">File Information</param>
        public void AddFile(IFileInfo fileInfo)
        {
            // Files only wait in the queue until the next DoAction; there is no duplicate check,
            // so a file added twice is uploaded twice under two different names.
            this.fileList.Add(fileInfo);
        }

        /// <summary>
        /// Get a schema
        /// </summary>
        /// <returns>null</returns>
        public XmlSchema GetSchema()
        {
            // Returning null here is the usual IXmlSerializable answer when no schema is offered.
            return null;
        }

        /// <summary>
        /// Restoration from Xml
        /// </summary>
        /// <param name="reader">Reader</param>
        public void ReadXml(XmlReader reader)
        {
            Version version = new Version("1.0.0.0");

            // Handlers are keyed by element name and passed to SerializationUtility.ParseTree with
            // the root name OneDriveAction, so each element written by WriteXml has a matching
            // reader here.
            Dictionary<string, XmlElementFoundEventHandler> handlers = new Dictionary<string, XmlElementFoundEventHandler>();
            handlers.Add("Version",
                                    () => {
                                        reader.ReadStartElement();
                                        version = new Version(reader.ReadString());
                                        reader.ReadEndElement();
                                    }
                                );

            handlers.Add("Name",
                                    () => {
                                        this.Name = reader.ReadElementContentAsString();
                                    }
                                );
            handlers.Add("Id", () => {
                                        // Accepts the braced "B" format that WriteXml writes.
                                        this.Id = new Guid(reader.ReadElementContentAsString());
                                    }
                                );

            handlers.Add("TargetFolder",
                                    () => {
                                        this.TargetFolder = reader.ReadElementContentAsString();
                                    }
                                );
            handlers.Add("AccessToken",
                                    () => {
                                            // A stored credential is decrypted with KeyUtility
                                            // using the same key argument WriteXml passes; if
                                            // decryption throws a CryptographicException, the
                                            // stored text is kept as it is, and empty values skip
                                            // decryption.
                                            this.AccessToken = reader.ReadElementContentAsString();
                                            if (this.AccessToken.Length > 0)
                                            {
                                                try
                                                {
                                                    this.AccessToken = KeyUtility.DecryptString(this.AccessToken, "pw");
                                                }
                                                catch(System.Security.Cryptography.CryptographicException)
                                                {
                                                    // nop
                                                }
                                            }
                                        }
                                    );
            handlers.Add("TokenType",
                                    () => {
                                        this.TokenType = reader.ReadElementContentAsString();
                                        if (this.TokenType.Length > 0)
                                        {
                                            try
                                            {
                                                this.TokenType = KeyUtility.DecryptString(this.TokenType, "pw");
                                            }
                                            catch(System.Security.Cryptography.CryptographicException)
                                            {
                                                // nop
                                            }
                                        }
                                    }
                                );
            handlers.Add("RefreshToken",
                                    () => {
                                        this.RefreshToken = reader.ReadElementContentAsString();
                                        if (this.RefreshToken.Length > 0)
                                        {
                                            try
                                            {
                                                this.RefreshToken = KeyUtility.DecryptString(this.RefreshToken, "pw");
                                            }
                                            catch(System.Security.Cryptography.CryptographicException)
                                            {
                                                // nop
                                            }
                                        }
                                    }
                                );
            handlers.Add("Code",
                                    () => {
                                        this.Code = reader.ReadElementContentAsString();
                                        if (this.Code.Length > 0)
                                        {
                                            try
                                            {
                                                this.Code = KeyUtility.DecryptString(this.Code, "pw");
                                            }
                                            catch(System.Security.Cryptography.CryptographicException)
                                            {
                                                // nop
                                            }
                                        }
                                    }
                                );

            SerializationUtility.ParseTree(reader, handlers, "OneDriveAction");

            // A client is rebuilt only when both the access token and the token type were
            // restored; the refresh token and code are not needed for this.
            if (!string.IsNullOrEmpty(this.AccessToken) && !string.IsNullOrEmpty(this.TokenType))
            {
                this.graphClient = createClient(this.TokenType, this.AccessToken);
            }
        }

        /// <summary>
        /// Saving to Xml
        /// </summary>
        /// <param name="writer">Writer</param> 
        public void WriteXml(XmlWriter writer)
        {
            // A null writer writes nothing.
            if (writer == null)
            {
                return;
            }

            writer.WriteElementString("Version", "1.0.0.0");
            writer.WriteElementString("Name", this.Name);
            writer.WriteElementString("TargetFolder", this.TargetFolder);
            // The "B" format writes the Guid in braces, which new Guid in ReadXml accepts.
            writer.WriteElementString("Id", this.Id.ToString("B"));
            // The four credentials go through KeyUtility with the same key argument ReadXml uses
            // to decrypt; changing one side alone would make the stored values unreadable.
            KeyUtility.WriteEncodeTextToXml(writer, "AccessToken", this.AccessToken, "pw");
            KeyUtility.WriteEncodeTextToXml(writer, "TokenType", this.TokenType, "pw");
            KeyUtility.WriteEncodeTextToXml(writer, "RefreshToken", this.RefreshToken, "pw");
            KeyUtility.WriteEncodeTextToXml(writer, "Code", this.Code, "pw");
        }

        /// <summary>
        /// Save to file
        /// </summary>
        /// <param name="fileName">file name</param>
        public void Save(string fileName)
        {
            // XmlSerializer calls WriteXml because the class implements IXmlSerializable, and the
            // root element gets the name OneDriveAction from XmlRoot.
            XmlSerializer serializer = new XmlSerializer(typeof(OneDriveActionImpl));
            // StreamWriter replaces any existing file, so only the latest credentials are kept.
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                serializer.Serialize(writer, this);
            }
        }

        /// <summary>
        /// Set parameters
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <param name="value">Values set in the parameters</param>
        /// <exception cref="NotImplementedException">It is thrown method is called. OneDrive Action do not use to this method </exception>
        public void SetParameter(string name, object value)
        {
            // This action takes no parameters, so every call throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Type Id of the action to be accessed during serialization or deserialization
        /// Is serialized and the match with the string to be deserialized
        /// </summary>
        public Guid TypeId
        {
            // The same type id for every instance, unlike Id, which is unique per instance and
            // restored from XML.
            get { return ActionFactory.OneDriveActionGuid; }
        }

        /// <summary>
        /// Gets or sets id
        /// </summary>
        /// <value>id</value>
        public Guid Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        /// <summary>
        /// Gets or sets name
        /// </summary>
        /// <value>name</value>
        public string Name { get => name; set => name = value; }

        /// <summary>
        /// Whether to cancel
        /// </summary>
        /// <returns>true :cancel, false :not cancel</returns>
        public bool Cancel()
        {
            // Only sets the flag; uploads see it at their next check, and the method always
            // returns true.
            cancelFlag = true;
            return cancelFlag;
        }

        /// <summary>
        /// Update the progress information
        /// </summary>
        public event System.ComponentModel.ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                // Handlers are combined into the private field that DoAction passes to Upload on
                // each run.
                this.progressChangedEventHandler =
                    (System.ComponentModel.ProgressChangedEventHandler)System.Delegate.Combine(
                        this.progressChangedEventHandler, value);
            }

            remove
            {
                // Removing a handler that was never added leaves the list unchanged.
                this.progressChangedEventHandler =
                    (System.ComponentModel.ProgressChangedEventHandler)System.Delegate.Remove(
                        this.progressChangedEventHandler, value);
            }
        }

        /// <summary>
        /// One Drive Directory Info
        /// </summary>
        public class OneDriveDirectoryInfo
        {
            /// <summary> Folder name </summary>
            private string name;

            /// <summary> Folder Id </summary>
            private string id;

            /// <summary>
            /// Holds a folder name and Graph item id for the entries GetFolderListAsync returns.
            /// </summary>
            public OneDriveDirectoryInfo()
            {
            }

            /// <summary>
            /// Gets or sets Folder name
            /// </summary>
            /// <returns>Folder name</returns>
            public string Name
            {
                get { return this.name; }
                set { this.name = value; }
            }

            /// <summary>
            /// Gets or sets Folder Id
            /// </summary>
            /// <returns>Folder Id</returns>
            public string Id
            {
                get { return this.id; }
                set { this.id = value; }
            }
        }
    }
}
