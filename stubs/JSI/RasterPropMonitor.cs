// Stand-in for RasterPropMonitor (JSI), a small working replacement written from what the
// plug-in calls: a monitor prop with a screen texture, a text renderer with its font textures,
// global buttons and pages. A page shows a text file or asks its handler modules, named by its
// PAGEHANDLER / BACKGROUNDHANDLER nodes with the methods that those nodes name, for its text and
// background each frame. Nothing is rasterised: the text is kept as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JSI
{
    /// <summary>
    /// OnLoad turns each PAGE node into a page numbered by its order. It finds the handler module
    /// of the given name on the prop, or adds and loads one, and binds that module's methods by
    /// name through reflection. Start makes the screen texture, one blank font texture per
    /// comma-separated name and the buttons, and reads the text file under GameData of a page with
    /// no handler, giving empty text when the file is missing. A page button deactivates the old
    /// page and activates the new one through pageActive, and global buttons go to the active page.
    /// Update first shows the default or first page, takes its text from the handler or the file,
    /// and clears the screen to black unless the background method returns true; handler exceptions
    /// are logged and read as null.
    /// </summary>
    public class MonitorPage
    {
        public string name;
        public int pageNumber;
        public string button;
        public bool isDefault;
        public string text = string.Empty;
        internal InternalModule handler, background;
        internal MethodInfo showPage, pageActive, buttonClick, buttonRelease, renderPage;
    }

    public class FontRenderer
    {
        public Texture2D fontTexture;
    }

    public class TextRenderer
    {
        private readonly List<FontRenderer> fontRenderer = new List<FontRenderer>();
        public TextRenderer(IEnumerable<Texture2D> fonts)
        {
            foreach (Texture2D t in fonts) fontRenderer.Add(new FontRenderer { fontTexture = t });
        }
    }

    public class RasterPropMonitor : InternalModule
    {
        [KSPField] public string screenTransform = "screenTransform";
        [KSPField] public string fontTransform = "font";
        [KSPField] public int screenWidth = 40;
        [KSPField] public int screenHeight = 20;
        [KSPField] public int screenPixelWidth = 512;
        [KSPField] public int screenPixelHeight = 512;
        [KSPField] public string globalButtons = string.Empty;

        private readonly List<MonitorPage> pages = new List<MonitorPage>();
        private TextRenderer textRenderer;
        private RenderTexture screenTexture;
        private MonitorPage activePage;
        /// <summary>Stand-in only: the active page and the text it gave on the last frame.</summary>
        public MonitorPage ActivePage { get { return activePage; } }
        public string ScreenText { get; private set; }

        public override void OnLoad(ConfigNode node)
        {
            foreach (ConfigNode pn in node.GetNodes("PAGE"))
            {
                MonitorPage page = new MonitorPage { name = pn.GetValue("name"), pageNumber = pages.Count, button = pn.GetValue("button") };
                pn.TryGetValue("default", ref page.isDefault);
                string file = pn.GetValue("text");
                if (file != null) page.text = file; // read at Start, once the game's files are in place
                ConfigNode ph = pn.GetNode("PAGEHANDLER");
                if (ph != null)
                {
                    page.handler = Handler(ph);
                    page.showPage = Method(page.handler, ph.GetValue("method"));
                    page.pageActive = Method(page.handler, ph.GetValue("pageActiveMethod"));
                    page.buttonClick = Method(page.handler, ph.GetValue("buttonClickMethod"));
                    page.buttonRelease = Method(page.handler, ph.GetValue("buttonReleaseMethod"));
                }
                ConfigNode bh = pn.GetNode("BACKGROUNDHANDLER");
                if (bh != null)
                {
                    page.background = Handler(bh);
                    page.renderPage = Method(page.background, bh.GetValue("method"));
                }
                pages.Add(page);
            }
        }

        // The prop's module of the node's name, created and loaded from the node on first use.
        private InternalModule Handler(ConfigNode node)
        {
            string typeName = node.GetValue("name");
            foreach (InternalModule m in internalProp.internalModules)
                if (m.GetType().Name == typeName) return m;
            Type type = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                foreach (Type t in a.GetTypes())
                    if (t.Name == typeName && typeof(InternalModule).IsAssignableFrom(t)) type = t;
            if (type == null) throw new ArgumentException("No handler module named " + typeName);
            InternalModule module = (InternalModule)internalProp.gameObject.AddComponent(type);
            module.internalProp = internalProp;
            internalProp.internalModules.Add(module);
            module.Fields.Load(node);
            return module;
        }

        private static MethodInfo Method(InternalModule m, string methodName)
        {
            return methodName == null ? null : m.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public void Start()
        {
            screenTexture = new RenderTexture(screenPixelWidth, screenPixelHeight, 24) { name = "RPM screen" };
            List<Texture2D> fonts = new List<Texture2D>();
            foreach (string f in fontTransform.Split(',')) fonts.Add(new Texture2D(512, 512) { name = f.Trim() });
            textRenderer = new TextRenderer(fonts);
            string[] buttons = globalButtons.Split(',');
            for (int i = 0; i < buttons.Length; i++)
                if (buttons[i].Trim().Length > 0) SmarterButton.CreateButton(internalProp, buttons[i].Trim(), i, GlobalButtonClick, GlobalButtonRelease, null);
            foreach (MonitorPage page in pages)
            {
                if (page.handler == null && page.text.Length > 0)
                {
                    string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", page.text);
                    page.text = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
                }
                MonitorPage p = page;
                if (!string.IsNullOrEmpty(page.button))
                    SmarterButton.CreateButton(internalProp, page.button, page.pageNumber, id => PageButtonClick(p), id => { }, null);
            }
        }

        public void PageButtonClick(MonitorPage page)
        {
            if (page == activePage) return;
            if (activePage != null) Call(activePage.handler, activePage.pageActive, false, activePage.pageNumber);
            activePage = page;
            Call(page.handler, page.pageActive, true, page.pageNumber);
        }

        public void GlobalButtonClick(int buttonID)
        {
            if (activePage != null) Call(activePage.handler, activePage.buttonClick, buttonID);
        }

        public void GlobalButtonRelease(int buttonID)
        {
            if (activePage != null) Call(activePage.handler, activePage.buttonRelease, buttonID);
        }

        public void Update()
        {
            if (activePage == null && pages.Count > 0) PageButtonClick(pages.Find(p => p.isDefault) ?? pages[0]);
            if (activePage == null) return;
            ScreenText = activePage.showPage != null
                ? Call(activePage.handler, activePage.showPage, screenWidth, screenHeight) as string
                : activePage.text;
            RenderTexture.active = screenTexture;
            object drawn = Call(activePage.background, activePage.renderPage, screenTexture, (float)screenPixelWidth / screenPixelHeight);
            if (!(drawn is bool && (bool)drawn)) GL.Clear(true, true, Color.black);
            RenderTexture.active = null;
        }

        private static object Call(InternalModule target, MethodInfo method, params object[] args)
        {
            if (target == null || method == null) return null;
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogError("[RPM] " + e.InnerException); return null; }
        }
    }

    /// <summary>A prop transform that reports clicks and releases to its handlers.</summary>
    public class SmarterButton : MonoBehaviour
    {
        private readonly List<KeyValuePair<int, Action<int>>> clicks = new List<KeyValuePair<int, Action<int>>>();
        private readonly List<KeyValuePair<int, Action<int>>> releases = new List<KeyValuePair<int, Action<int>>>();

        public static void CreateButton(InternalProp thatProp, string buttonName, int numericID, Action<int> clickHandler,
            Action<int> releaseHandler, Transform transformToUse)
        {
            Transform t = transformToUse ?? thatProp.FindModelTransform(buttonName);
            if (t == null) throw new ArgumentException("Prop " + thatProp.propName + " has no transform named " + buttonName);
            SmarterButton b = t.GetComponent<SmarterButton>() ?? t.gameObject.AddComponent<SmarterButton>();
            b.clicks.Add(new KeyValuePair<int, Action<int>>(numericID, clickHandler));
            b.releases.Add(new KeyValuePair<int, Action<int>>(numericID, releaseHandler));
        }

        // Unity sends these when the button's collider is clicked and let go.
        public void OnMouseDown() { foreach (KeyValuePair<int, Action<int>> c in clicks.ToArray()) c.Value(c.Key); }
        public void OnMouseUp() { foreach (KeyValuePair<int, Action<int>> r in releases.ToArray()) r.Value(r.Key); }
    }
}
