using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PELDEBEX.Client.Config
{
    /// <summary>The client's settings: KEY=value lines in one file under the user's application data folder.</summary>
    internal static class ClientSettings
    {
        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PELDEBEX", "client.settings"); }
        }

        /// <summary>Sets each property of the object that the file names; the others keep their defaults.</summary>
        public static void Load(object settings)
        {
            if (!File.Exists(FilePath))
                return;
            var values = File.ReadAllLines(FilePath).Where(x => x.Contains('=')).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
            foreach (var property in settings.GetType().GetProperties().Where(x => x.CanWrite && values.ContainsKey(x.Name)))
                property.SetValue(settings, Convert.ChangeType(values[property.Name], property.PropertyType));
        }

        /// <summary>Writes the object's properties into the file, keeping the other settings there.</summary>
        public static void Save(object settings)
        {
            var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
            foreach (var property in settings.GetType().GetProperties().Where(x => x.CanWrite))
            {
                lines.RemoveAll(x => x.StartsWith(property.Name + "="));
                lines.Add(property.Name + "=" + property.GetValue(settings));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }
    }

    /// <summary>Which opportunities and sales the log panels show.</summary>
    public class OpportunityFilter
    {
        private static OpportunityFilter s_instance;

        public static OpportunityFilter InstanceOf()
        {
            return s_instance ?? (s_instance = new OpportunityFilter());
        }

        public bool OpportunityAssignedToMe { get; set; } = true;
        public bool OpportunityCreatedByMe { get; set; } = true;
        public bool OpportunitySharedWithMe { get; set; } = true;
        public bool SalesAssignedToMe { get; set; } = true;
        public bool SalesCreatedByMe { get; set; } = true;
        public bool SalesSharedWithMe { get; set; } = true;

        public void LoadConfig()
        {
            ClientSettings.Load(this);
        }

        public void SaveConfig()
        {
            ClientSettings.Save(this);
        }
    }

    /// <summary>When the client asks before it acts.</summary>
    public class ClientPrompt
    {
        private static ClientPrompt s_prompt;

        public static ClientPrompt Prompt
        {
            get
            {
                if (s_prompt == null)
                {
                    s_prompt = new ClientPrompt();
                    ClientSettings.Load(s_prompt);
                }
                return s_prompt;
            }
        }

        /// <summary>Deleting this many log items or more asks for a confirmation.</summary>
        public int LogItemsConfirmDelete { get; set; } = 1;
    }
}
