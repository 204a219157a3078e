namespace SyvoTix
{
    // One display scale step. Above 100% without a direct display mode
    // switch, the game window is wrapped.
    internal class ScaleStep
    {
        public int Percent;
        public int Width;
        public int Height;
        public int Refresh;
        public bool DirectSwitch;

        public bool UsesWrapper
        {
            // Exactly 100% never wraps; e.g. 125% wraps unless DirectSwitch is set.
            get { return (Percent > 100) && !DirectSwitch; }
        }
    }
}
