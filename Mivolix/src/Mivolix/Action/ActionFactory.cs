using System;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using Mivolix.DocumentCapture.Action;

namespace Mivolix.Action
{
    /// <summary>
    /// Factory for the single cloud-drive action type; any other type identifier is rejected rather
    /// than built.
    /// </summary>
    public class ActionFactory : IActionFactory
    {
        /// <summary>
        /// Fixed identifier that stored action settings are matched against; changing it orphans
        /// settings saved under the old value.
        /// </summary>
        public static readonly Guid OneDriveActionGuid = new Guid("53b79e52-7cbe-439b-8af4-5f91866db9b9");
        /// <summary>
        /// Returns whether the Action represented by the specified type identifier is supported.
        /// </summary>
        /// <param name="typeId">Type identifier for the Action.</param>
        /// <returns>true if a supported Action; otherwise, false.</returns>
        public virtual bool IsSupportedType(Guid typeId)
        {
            return typeId == OneDriveActionGuid;
        }

        /// <summary>
        /// Generates an Action instance corresponding to the specified type identifier.
        /// </summary>
        /// <param name="typeId">Type identifier for the Action.</param>
        /// <returns>Instance of the Action.</returns>
        public virtual IAction Create(Guid typeId, string fileName)
        {
            // Unsupported types yield null, so callers must check the result before use.
            if (!IsSupportedType(typeId))
            {
                return null;
            }

            // The settings file must hold XML produced for OneDriveActionImpl; a missing file or
            // mismatched root element throws here.
            var serializer = new XmlSerializer(typeof(OneDriveActionImpl));
            using (var reader = new StreamReader(fileName))
            {
                return (OneDriveActionImpl)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Returns type identifiers for a supported Action.
        /// </summary>
        public Guid[] GetSupportedTypeId()
        {
            return new[] { OneDriveActionGuid };
        }
    }
}
