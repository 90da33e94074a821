/*
 * Plain data holders: FnSettings carries game graphics and option values, with initializers
 * setting Perf, ShowFps and MouseAccelOff on, Res3D to 100, View to 2 and Reflex to -1, and
 * CfgIssue pairs a short title with its explanation.
 */
namespace Ixnero
{
    // Fortnite graphics and game settings
    public class FnSettings
    {
        public int Fps;
        public int Effects;
        public int Textures;
        public int Window;
        public bool VSync;
        public bool Perf = true;
        public int Res3D = 100;
        public int View = 2;
        public bool MotionBlur;
        public bool Grass;
        public bool ShowFps = true;
        public int LobbyFps;
        public bool MultiThread;
        public bool FrameGen;
        public bool Headphones3D;
        public int Reflex = -1;
        public bool Hdr;
        public bool MouseAccelOff = true;
        // current resolution
        public int ResX, ResY;

        public FnSettings() { }
    }

    // one problem found in the game's config
    public class CfgIssue
    {
        public string Title;
        public string Why;

        /// <summary>
        /// Stores both strings as given, null included.
        /// </summary>
        public CfgIssue(string t, string w)
        {
            Title = t;
            Why = w;
        }
    }
}
