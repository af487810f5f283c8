/*
 * Supplies the settings UI for this action: every call, whatever the type id, yields a new
 * OneDriveSettingsUI2.
 */
using System;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using OneDriveActionUI2;

namespace Mivolix.Action
{
    public class SettingUIFactory3 : IActionSettingUIFactory3
    {
        IActionSettingUI3 IActionSettingUIFactory3.Create(Guid typeId)
        {
            return new OneDriveSettingsUI2();
        }
    }
}
