using UnityEngine;

namespace BDArmoryCommandRPM
{
    /// <summary>
    /// One MFD screen.
    /// </summary>
    public abstract class BDAMode
    {
        protected readonly MFDContext ctx;
        /// <summary>
        /// This is the number of softkey slots a mode fills.
        /// </summary>
        public const int MaxSoftkeys = 7;
        public abstract string Label { get; }
        protected BDAMode(MFDContext ctx) { this.ctx = ctx; }

        public virtual void Key(MFDKey key) { }
        public virtual void KeyRelease() { }

        /// <summary>Mode key pressed again while this screen is already up.
        /// Does nothing by default.</summary>
        public virtual void ModeKeyAgain() { }

        /// <summary>
        /// The mode fills the label and active arrays passed in by the caller.
        /// </summary>
        public abstract void GetSoftkeys(string[] labels, bool[] active);
        public abstract void Softkey(int slot);
        /// <summary>
        /// The mode writes its text lines into rows from top to bottom.
        /// </summary>
        public abstract void Text(string[] lines, int width, int top, int bottom);

        public virtual void OnActivate() { }
        public virtual void OnDeactivate() { }
        public virtual void Update() { }

        /// <summary>Draws into the MFD texture; top/bottom are the screen's text
        /// area. Returns false by default.</summary>
        public virtual bool Render(RenderTexture screen, int top, int bottom) { return false; }
    }
}
