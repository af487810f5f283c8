namespace OneDriveAction.Properties {
    
    
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラス。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("OneDriveAction.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   このリソース クラスを使用して、すべての resource lookup に対して現在のスレッドの CurrentUICulture
        ///   プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   「Cancel」 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CancelButton_Text {
            get {
                return ResourceManager.GetString("CancelButton_Text", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「OneDrive Action Error Code:412 The use of selected folder&apos;s path is restricted.」 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Message_Error_CannotCopy {
            get {
                return ResourceManager.GetString("Message_Error_CannotCopy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「Error :  Upload operation failed. Please check the Path of Save on OneDrive.」 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Message_Error_UploadFail {
            get {
                return ResourceManager.GetString("Message_Error_UploadFail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「Close」 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string String_Close {
            get {
                return ResourceManager.GetString("String_Close", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「Signing in to OneDrive failed.」 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string String_LoginFailed {
            get {
                return ResourceManager.GetString("String_LoginFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「Onedrive パスワード入力」 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string String_Title {
            get {
                return ResourceManager.GetString("String_Title", resourceCulture);
            }
        }
    }
}
