// Stand-in for the host program's interface assembly: the types that the host hands to and takes
// from this plug-in, written from their callers. The host program itself is not rebuilt.
using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace Mivolix.Action
{
    /// <summary>A file that the host queues for an action.</summary>
    public interface IFileInfo
    {
        string FileName { get; }
    }

    /// <summary>An action that the host runs on the captured files.</summary>
    public interface IAction
    {
        Guid Id { get; }

        string Name { get; }

        Guid TypeId { get; }

        void AddFile(IFileInfo fileInfo);

        void DoAction();

        bool Cancel();

        void SetParameter(string name, object value);

        void Save(string fileName);

        event ProgressChangedEventHandler ProgressChanged;
    }

    /// <summary>Restores actions from their settings files.</summary>
    public interface IActionFactory
    {
        bool IsSupportedType(Guid typeId);

        IAction Create(Guid typeId, string fileName);

        Guid[] GetSupportedTypeId();
    }

    /// <summary>The failure of an action, shown by the host.</summary>
    public class ActionException : Exception
    {
        public ActionException(string message) : base(message)
        {
        }

        public ActionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>An action's settings panel.</summary>
    public interface IActionSettingUI3 : IDisposable
    {
        UserControl CreateControl();

        IAction Action { get; set; }

        IAction CreateAction();

        bool IsValidSetting { get; }

        event EventHandler SettingValueChanged;
    }

    /// <summary>Creates the settings panel of an action type.</summary>
    public interface IActionSettingUIFactory3
    {
        IActionSettingUI3 Create(Guid typeId);
    }
}
