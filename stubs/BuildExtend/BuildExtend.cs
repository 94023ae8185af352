// Stand-in for the optional BuildExtend plug-in: its public Api, which the bar's help and mode buttons call, and the
// plug-in class the loader finds under its id.
using BepInEx;

namespace BuildExtend
{
    [BepInPlugin("welvotra.buildextend", "BuildExtend", "1.0.0")]
    public sealed class BuildExtendPlugin : BaseUnityPlugin
    {
        internal static BuildExtendPlugin Instance;
        private void Awake() => Instance = this;
        internal void Say(string text) => Logger.LogInfo(text);
    }

    public static class Api
    {
        public static int Version = 1;
        private static readonly string[] Modes = { "Off", "Grid", "Line" };
        private static int mode;

        public static string ModeLabel => Modes[mode];
        public static string ModeTooltip => "Placing mode: " + Modes[mode] + " (click for the next)";
        public static string HelpTooltip => "BuildExtend: keys and modes";

        public static void NextMode() => mode = (mode + 1) % Modes.Length;
        public static void ShowHelp() => BuildExtendPlugin.Instance?.Say("help: placing modes " + string.Join(", ", Modes));
    }
}
