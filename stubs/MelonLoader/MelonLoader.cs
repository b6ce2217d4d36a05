// Stand-in for the MelonLoader mod loader (MelonLoader): the mod base class, the assembly's
// MelonInfo, the logger and the preferences file (TOML, written through the Tomlet package).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnDeinitializeMelon() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>Prints "[HH:mm:ss.fff] [mod name] message", the name taken from the calling mod's MelonInfo.</summary>
    public static class MelonLogger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt) { Write(Assembly.GetCallingAssembly(), "", txt); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string txt) { Write(Assembly.GetCallingAssembly(), "[WARNING] ", txt); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string txt) { Write(Assembly.GetCallingAssembly(), "[ERROR] ", txt); }

        /// <summary>
        /// Writes only to the console, in one colour. MelonLoader's own logger also colours its
        /// output and copies each line into its log file.
        /// </summary>
        private static void Write(Assembly caller, string mark, string txt)
        {
            string name = caller.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? caller.GetName().Name;
            Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] [" + name + "] " + mark + txt);
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        /// <summary>The UserData folder; the file is MelonPreferences.cfg inside it.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");

        private static string FilePath => Path.Combine(UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>Forgets the categories of an earlier run.</summary>
        public static void Reset(string userDataDirectory)
        {
            Categories.Clear();
            UserDataDirectory = userDataDirectory;
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            MelonPreferences_Category category = Categories.Find(c => c.Identifier == identifier);
            if (category != null) return category;
            TomlDocument saved = ReadFile();
            category = new MelonPreferences_Category(identifier, displayName,
                saved != null && saved.ContainsKey(identifier) ? saved.GetSubTable(identifier) : null);
            Categories.Add(category);
            return category;
        }

        /// <summary>Writes every category, keeping the file's other categories.</summary>
        public static void Save()
        {
            // The file is written only when Save is called. MelonLoader also saves every category
            // by itself when the game quits.
            TomlDocument document = ReadFile() ?? TomlDocument.CreateEmpty();
            foreach (MelonPreferences_Category category in Categories)
            {
                TomlTable table = new TomlTable();
                foreach (MelonPreferences_Entry entry in category.Entries)
                    table.PutValue(entry.Identifier, ToToml(entry.BoxedValue));
                document.PutValue(category.Identifier, table);
            }
            Directory.CreateDirectory(UserDataDirectory);
            File.WriteAllText(FilePath, document.SerializedValue);
        }

        private static TomlDocument ReadFile() =>
            File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : null;

        private static TomlValue ToToml(object value) => value switch
        {
            bool b => b ? TomlBoolean.True : TomlBoolean.False,
            // Through the shortest text of the float, so 3.9f is written as 3.9.
            float f => new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)),
            _ => new TomlString(Convert.ToString(value, CultureInfo.InvariantCulture)),
        };

        internal static bool TryRead<T>(TomlTable saved, string identifier, out T value)
        {
            value = default;
            if (saved == null || !saved.ContainsKey(identifier)) return false;
            object raw = saved.GetValue(identifier) switch
            {
                TomlBoolean b => b.Value,
                TomlDouble d => d.Value,
                TomlLong l => l.Value,
                TomlString s => s.Value,
                _ => null,
            };
            try
            {
                value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class MelonPreferences_Category
    {
        private readonly TomlTable saved;
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, string displayName, TomlTable saved)
        {
            Identifier = identifier;
            DisplayName = displayName;
            this.saved = saved;
        }

        public string Identifier { get; }
        public string DisplayName { get; }

        /// <summary>Takes the saved value when the file holds one, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier,
                MelonPreferences.TryRead(saved, identifier, out T value) ? value : default_value);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        public string Identifier { get; }
        public abstract object BoxedValue { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) { Value = value; }

        public T Value { get; set; }
        public override object BoxedValue => Value;
    }
}
