// The screens from another version (Mivolix.Action.OneDriveAction.LoginForm and LogoutForm) keep
// their strings hidden behind ids that this class resolved. Those strings are not recovered here
// and no decoder is written, so every lookup throws.
using System;

static class StringResolver
{
    public static string ResolveString(int id)
    {
        throw new NotSupportedException("Hidden string " + id + " is not available.");
    }
}
