/*
 * Creates OneDrive actions. For its single supported type id, Create deserializes an
 * OneDriveActionImpl from an XML file. Any other id yields null. GetSupportedTypeId and
 * IsSupportedType both report that one id.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Mivolix.OneDriveAction2;

namespace Mivolix.Action.OneDrive
{
public class ActionFactory : IActionFactory
{
	public static readonly Guid OneDriveActionGuid = new Guid(StringResolver.ResolveString(1734755075));

	public virtual bool IsSupportedType(Guid typeId)
	{
		return typeId == OneDriveActionGuid;
	}

	public virtual IAction Create(Guid typeId, string fileName)
	{
		if (!IsSupportedType(typeId))
		{
			return null;
		}
		// The whole file is read as XML. A missing file or content that doesn't match the type
		// throws instead of returning null.
		var serializer = new XmlSerializer(typeof(OneDriveActionImpl));
		using (var reader = new StreamReader(fileName))
		{
			return (OneDriveActionImpl)serializer.Deserialize(reader);
		}
	}

	public Guid[] GetSupportedTypeId()
	{
		return new Guid[] { OneDriveActionGuid };
	}
}
}
