/*
 * Adapts OneDriveSettingControl to IActionSettingUI3. CreateControl must run first, since Action,
 * CreateAction and IsValidSetting read the control it stores. The control's SettingsValueChanged
 * is re-raised as SettingValueChanged with this object as sender.
 */
using System;
using System.Windows.Controls;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;

namespace OneDriveActionUI2
{
    internal class OneDriveSettingsUI2 : IActionSettingUI3
    {
        private OneDriveSettingControl control;

        public UserControl CreateControl()
        {
            control = new OneDriveSettingControl();
            control.SettingsValueChanged += this.ControlSettingsValueChanged;
            return control;
        }

        public IAction Action
        {
            get { return control?.Action; }
            set
            {
                // Ignored while there is no control or the value is null. A value that is not a
                // OneDriveActionImpl fails the cast, which is swallowed, leaving the previous
                // action.
                try
                {
                    if (control != null && value != null)
                        control.Action = (OneDriveActionImpl)value;
                }
                catch
                {
                }
            }
        }

        private void ControlSettingsValueChanged(object sender, EventArgs e)
        {
            if (SettingValueChanged != null)
                SettingValueChanged.Invoke(this, e);
        }

        public IAction CreateAction()
        {
            if (control != null)
            {
                // Copies the current settings into a new action with a fresh id and an empty name,
                // then makes the control edit that copy. Without a control, a default action is
                // returned.
                var newAction = new OneDriveActionImpl(control.Action);
                newAction.Id = Guid.NewGuid();
                newAction.Name = string.Empty;
                control.Action = newAction;
                return newAction;
            }
            return new OneDriveActionImpl();
        }

        public bool IsValidSetting
        {
            // The setting is valid only once a target folder has been chosen.
            get { return control != null && control.Action != null && !string.IsNullOrEmpty(control.Action.TargetFolder); }
        }

        public void Dispose()
        {
        }

        public event EventHandler SettingValueChanged;
    }
}
