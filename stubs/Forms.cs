// Stand-in for the Windows Forms members of .NET 8 that Mono's Windows Forms lacks:
// TextBox.PlaceholderText and FolderBrowserDialog.UseDescriptionForTitle. Mono draws neither, so
// the values are only kept and read back.
using System.Runtime.CompilerServices;

namespace SpaceMMO.Launcher;

static class FormsStandIns
{
    static readonly ConditionalWeakTable<object, object> Values = new();

    static object? Get(object owner) => Values.TryGetValue(owner, out var value) ? value : null;
    static void Set(object owner, object value) { Values.Remove(owner); Values.Add(owner, value); }

    extension(TextBox box)
    {
        public string PlaceholderText { get => Get(box) as string ?? ""; set => Set(box, value); }
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => Get(dialog) is true; set => Set(dialog, value); }
    }
}
