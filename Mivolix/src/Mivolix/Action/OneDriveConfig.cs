/*
 * Holds OneDrive settings in one shared instance: the target folder, a Graph client, the access
 * token and the token type. The Instance getter creates the object on first access. Its setter can
 * replace it, for example with a loaded copy. Instance carries XmlIgnore, so XML serialization
 * covers only the per-object properties.
 */
using System;
using Microsoft.Graph;

namespace Mivolix.Action
{
    public class OneDriveConfig
    {
        [NonSerialized] static OneDriveConfig instance;
        private string targetFolder;
        private GraphServiceClient client;
        private string _accessToken;
        private string _tokenType;
        public OneDriveConfig()
        {

        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public static OneDriveConfig Instance
        {
            get
            {
                // The getter never returns null, even after null has been assigned through the
                // setter, because it creates a fresh instance in that case.
                if (instance == null)
                {
                    instance = new OneDriveConfig();
                }
                return instance;
            }
            set { instance = value; }
        }

        public string TargetFolder
        {
            get { return targetFolder; }
            set { targetFolder = value; }
        }

        public GraphServiceClient _client
        {
            get { return client; }
            set { client = value; }
        }

        public string AccessToken
        {
            get { return _accessToken; }
            set { _accessToken = value; }
        }

        public string TokenType
        {
            get { return _tokenType; }
            set { _tokenType = value; }
        }

    }
}
