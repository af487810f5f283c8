// The host program's part at job time, and no more: it restores the action from the settings file
// named first, queues every further argument as a file, runs the action and prints what happened.
using System;
using System.Linq;
using Mivolix.Action;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe SETTINGS.xml FILE...");
                return 2;
            }

            IAction action = new ActionFactory().Create(ActionFactory.OneDriveActionGuid, args[0]);
            Console.WriteLine("Restored action \"" + action.Name + "\" " + action.Id.ToString("B"));
            action.ProgressChanged += (sender, e) => Console.WriteLine("Progress: " + e.ProgressPercentage + "%");

            foreach (string fileName in args.Skip(1))
            {
                action.AddFile(new HostFileInfo(fileName));
            }

            try
            {
                action.DoAction();
                Console.WriteLine("Sent " + (args.Length - 1) + " file(s).");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        /// <summary> The host's own small IFileInfo </summary>
        private class HostFileInfo : IFileInfo
        {
            public HostFileInfo(string fileName)
            {
                this.FileName = fileName;
            }

            public string FileName { get; private set; }
        }
    }
}
