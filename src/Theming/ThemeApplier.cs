using Avalonia;

namespace ObriTix.Theming;

// SKELETON: to be written.
public static class ThemeApplier
{
    public static void Apply(Application app, string id) { }

    public static bool SystemIsDark(Application app) => false;
}
