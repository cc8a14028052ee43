/*
 * Runs the plug-in against a scripted flight. Start clears the static game and input state, loads
 * GameData and creates the instant add-ons. It then builds the scenario's VESSEL and GPS nodes,
 * makes the first vessel active, switches to flight, creates the flight add-ons, and builds the
 * cockpit last. Parts and modules are created by reflection from the names in their nodes, and
 * every other node value is written through SetMember and ReadValue. RunCommands passes each text
 * command to Execute, which steps frames, presses the prop's buttons, changes game or input state,
 * or prints the screen, an SVG of it or a status line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BDArmory.Control;
using BDArmory.Radar;
using BDArmory.Targeting;
using BDArmory.UI;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// What KSP and the player do: loads GameData and starts the add-ons, builds the scenario's
    /// vessels and the cockpit prop from the PROP node, runs frames and the player's commands.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Seconds given to each EngineLoop.Step, so "frames 50" advances the simulation by one
        /// second.
        /// </summary>
        public const float FrameTime = 0.02f;
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public CelestialBody Body;
        public InternalProp Prop;
        public JSI.RasterPropMonitor Monitor;
        public InternalCamera InternalCam;

        public static Host Start(string root, string scenarioPath)
        {
            Host h = new Host();
            // These statics outlive a Host, so they are cleared first. A second Start in the same
            // process then begins from an empty scene instead of adding to the last one.
            EngineLoop.Reset();
            Input.Reset();
            FlightGlobals.Vessels.Clear();
            FlightGlobals.SetActiveVessel(null);
            HighLogic.LoadedSceneIsFlight = false;
            FlightDriver.Pause = false;
            MapView.MapIsEnabled = false;
            GameSettings.SHIP_VOLUME = 1f;
            ModuleTargetingCamera.activeCam = null;
            BDArmorySetup.GAME_UI_ENABLED = true;
            BDATargetManager.ClearGPSTargets();

            // 1. the game starts
            KSPUtil.ApplicationRootPath = Path.GetFullPath(root).TrimEnd('/', '\\') + "/";
            // The root was made absolute with exactly one trailing slash. Appending "GameData"
            // therefore gives the same folder whether the argument ended in a slash, a backslash
            // or neither.
            GameDatabase.Load(KSPUtil.ApplicationRootPath + "GameData");
            StartAddons(KSPAddon.Startup.Instantly);

            // 2. the flight scene
            h.Body = new GameObject("Kerbin").AddComponent<CelestialBody>();
            ConfigNode scenario = ConfigNode.Load(scenarioPath);
            foreach (ConfigNode vn in scenario.GetNodes("VESSEL")) h.BuildVessel(vn);
            foreach (ConfigNode gn in scenario.GetNodes("GPS"))
            {
                Vector3d c = (Vector3d)BaseField.ParseValue(gn.GetValue("coords"), typeof(Vector3d));
                BDATargetManager.GPSTargetList(BDTeam.Get(gn.GetValue("team"))).Add(new GPSTargetInfo(c, gn.GetValue("name"), null));
            }
            FlightGlobals.SetActiveVessel(FlightGlobals.Vessels.Count > 0 ? FlightGlobals.Vessels[0] : null);
            HighLogic.LoadedSceneIsFlight = true;
            new GameObject("CameraManager").AddComponent<CameraManager>();
            StartAddons(KSPAddon.Startup.Flight);
            if (FlightGlobals.ActiveVessel != null) h.BuildCockpit(FlightGlobals.ActiveVessel);
            return h;
        }

        /// <summary>
        /// Scans only the plug-in's assembly, the one holding BDAWeaponsPage. Each type whose
        /// KSPAddon attribute names this startup becomes a component on a new GameObject of its own
        /// name. Calling this twice for one startup creates each add-on twice.
        /// </summary>
        private static void StartAddons(KSPAddon.Startup startup)
        {
            foreach (Type t in typeof(BDArmoryCommandRPM.BDAWeaponsPage).Assembly.GetTypes())
            {
                KSPAddon a = t.GetCustomAttribute<KSPAddon>();
                if (a != null && a.startup == startup) new GameObject(t.Name).AddComponent(t);
            }
        }

        /// <summary>
        /// Looks in the game's assembly, the one with Vessel, before the plug-in's, matching by
        /// simple name and skipping abstract types and those not derived from baseType. The first
        /// match wins. An unknown name throws, which aborts Start when the name comes from the
        /// scenario.
        /// </summary>
        private static Type FindType(string name, Type baseType)
        {
            foreach (Assembly asm in new[] { typeof(Vessel).Assembly, typeof(BDArmoryCommandRPM.BDAWeaponsPage).Assembly })
                foreach (Type t in asm.GetTypes())
                    if (t.Name == name && baseType.IsAssignableFrom(t) && !t.IsAbstract) return t;
            throw new ArgumentException("No " + baseType.Name + " named " + name);
        }

        /// <summary>
        /// Only name is required. A missing type, position or velocity keeps its default, and a
        /// missing heading gives 0. A MODULE value that names no settable member throws out of
        /// Start.
        /// </summary>
        private void BuildVessel(ConfigNode vn)
        {
            GameObject go = new GameObject(vn.GetValue("name"));
            Vessel v = go.AddComponent<Vessel>();
            v.vesselName = vn.GetValue("name");
            v.mainBody = Body;
            if (vn.HasValue("type")) v.vesselType = (VesselType)BaseField.ParseValue(vn.GetValue("type"), typeof(VesselType));
            if (vn.HasValue("position")) go.transform.position = (Vector3)BaseField.ParseValue(vn.GetValue("position"), typeof(Vector3));
            if (vn.HasValue("velocity")) v.srf_velocity = (Vector3d)BaseField.ParseValue(vn.GetValue("velocity"), typeof(Vector3d));
            v.SetHeading(vn.HasValue("heading") ? float.Parse(vn.GetValue("heading"), IC) : 0f);
            FlightGlobals.Vessels.Add(v);
            foreach (ConfigNode pn in vn.GetNodes("PART"))
            {
                GameObject pgo = new GameObject(pn.GetValue("name") ?? "part");
                pgo.transform.parent = go.transform;
                Part part = pgo.AddComponent<Part>();
                part.vessel = v;
                v.parts.Add(part);
                foreach (ConfigNode mn in pn.GetNodes("MODULE"))
                {
                    PartModule m = (PartModule)pgo.AddComponent(FindType(mn.GetValue("name"), typeof(PartModule)));
                    m.part = part;
                    part.Modules.Add(m);
                    foreach (ConfigNode.Value kv in mn.values) if (kv.name != "name") SetMember(m, kv.name, kv.value);
                }
                foreach (ConfigNode rn in pn.GetNodes("RESOURCE"))
                {
                    PartResource r = new PartResource();
                    foreach (ConfigNode.Value kv in rn.values) SetMember(r, kv.name == "name" ? "resourceName" : kv.name, kv.value);
                    part.Resources.Add(r);
                }
            }
        }

        // The cockpit: the first PROP of GameData in the first part's internal model, its
        // TRANSFORM nodes as the model's transforms, and its MODULE nodes; the IVA camera in
        // front of the monitor's screen.
        private void BuildCockpit(Vessel v)
        {
            ConfigNode[] props = GameDatabase.Instance.GetConfigNodes("PROP");
            // Without a PROP or a part nothing is built, so Prop and Monitor stay null. The
            // button, key and svg commands then fail with an error line, and the screen command
            // prints an empty line.
            if (props.Length == 0 || v.parts.Count == 0) return;
            ConfigNode pn = props[0];
            Part part = v.parts[0];
            part.internalModel = new GameObject("internal").AddComponent<InternalModel>();
            GameObject go = new GameObject(pn.GetValue("name"));
            Prop = go.AddComponent<InternalProp>();
            Prop.propName = go.name;
            Prop.part = part;
            part.internalModel.props.Add(Prop);
            BuildTransforms(pn, go.transform);
            foreach (ConfigNode mn in pn.GetNodes("MODULE"))
            {
                InternalModule m = (InternalModule)go.AddComponent(FindType(mn.GetValue("name"), typeof(InternalModule)));
                m.internalProp = Prop;
                Prop.internalModules.Add(m);
                m.Load(mn);
                // The first RasterPropMonitor among the modules serves the screen, svg, status and
                // key commands; any later ones are ignored.
                if (Monitor == null) Monitor = m as JSI.RasterPropMonitor;
            }
            GameObject cam = new GameObject("InternalCamera");
            cam.AddComponent<Camera>();
            InternalCam = cam.AddComponent<InternalCamera>();
            // The camera takes the screen's rotation and sits 0.4 units back along the screen's
            // forward axis, looking onto it. Without a monitor, or when its screenTransform names
            // no transform, the camera stays at the origin.
            Transform screen = Monitor != null ? Prop.FindModelTransform(Monitor.screenTransform) : null;
            if (screen == null) return;
            cam.transform.rotation = screen.rotation;
            cam.transform.position = screen.position - screen.forward * 0.4f;
        }

        /// <summary>
        /// Recursive: TRANSFORM nodes nested in a TRANSFORM become children of its object, with
        /// local positions. A size gives a mesh holding only bounds, centred on the transform with
        /// size as the full extent, so "0.2,0.1,0" reaches 0.1 either side in x.
        /// </summary>
        private static void BuildTransforms(ConfigNode node, Transform parent)
        {
            foreach (ConfigNode tn in node.GetNodes("TRANSFORM"))
            {
                GameObject go = new GameObject(tn.GetValue("name"));
                go.transform.parent = parent;
                if (tn.HasValue("position")) go.transform.localPosition = (Vector3)BaseField.ParseValue(tn.GetValue("position"), typeof(Vector3));
                if (tn.HasValue("size"))
                    go.AddComponent<MeshFilter>().sharedMesh = new Mesh
                    {
                        bounds = new Bounds(Vector3.zero, (Vector3)BaseField.ParseValue(tn.GetValue("size"), typeof(Vector3)))
                    };
                BuildTransforms(tn, go.transform);
            }
        }

        public Vessel FindVessel(string name)
        {
            return FlightGlobals.Vessels.Find(v => v.vesselName == name);
        }

        // Scenario and `set` values: a vessel's name gives that vessel, its component of the
        // member's type, or the member's type made from it; "none" gives nothing.
        private object ReadValue(string s, Type t)
        {
            if (t == typeof(Vessel)) return FindVessel(s);
            if (typeof(Component).IsAssignableFrom(t))
            {
                Vessel v = FindVessel(s);
                return v == null ? null : (v.gameObject.GetComponent(t) ?? v.gameObject.AddComponent(t));
            }
            // Other types with a constructor taking a Vessel are built from the named vessel. When
            // no vessel has that name, the parameterless constructor is used instead, which throws
            // for a class that has none.
            ConstructorInfo c = t.GetConstructor(new[] { typeof(Vessel) });
            if (c != null)
            {
                Vessel v = FindVessel(s);
                return v != null ? c.Invoke(new object[] { v }) : Activator.CreateInstance(t);
            }
            return BaseField.ParseValue(s, t);
        }

        /// <summary>
        /// Walks from the object's type up through its bases, trying at each level a field and then
        /// a property declared there. A private member of a base class can therefore be set, and a
        /// derived member hides a base one of the same name. Readonly fields and properties without
        /// a setter are passed over; if no level has a settable member, the call throws.
        /// </summary>
        public void SetMember(object target, string member, string value)
        {
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(member, any | BindingFlags.DeclaredOnly);
                if (f != null && !f.IsInitOnly) { f.SetValue(target, ReadValue(value, f.FieldType)); return; }
                PropertyInfo p = t.GetProperty(member, any | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(target, ReadValue(value, p.PropertyType)); return; }
            }
            throw new ArgumentException(target.GetType().Name + " has no settable " + member);
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineLoop.Step(FrameTime);
        }

        /// <summary>
        /// Text from a # onward is dropped and blank lines are skipped, so "click up  # next" runs
        /// "click up". Each command is echoed first, and an exception only prints an error line, so
        /// the script carries on with the next line.
        /// </summary>
        public void RunCommands(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                try { Execute(line); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
        }

        /// <summary>
        /// arg is the second word, or empty. Commands that need a third or later word (mouse,
        /// hotkey, set) index it directly, so a missing word throws. An all-blank line also throws
        /// here, but RunCommands never passes one.
        /// </summary>
        public void Execute(string line)
        {
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string arg = w.Length > 1 ? w[1] : string.Empty;
            switch (w[0])
            {
                case "frames": Frames(int.Parse(arg, IC)); break;
                case "click": { JSI.SmarterButton b = Button(arg); b.OnMouseDown(); b.OnMouseUp(); break; }
                case "press": Button(arg).OnMouseDown(); break;
                case "release": Button(arg).OnMouseUp(); break;
                case "key": { JSI.SmarterButton b = GlobalButton(arg); b.OnMouseDown(); b.OnMouseUp(); break; }
                case "keydown": GlobalButton(arg).OnMouseDown(); break;
                case "keyup": GlobalButton(arg).OnMouseUp(); break;
                case "camera":
                    CameraManager.Instance.currentCameraMode = (CameraManager.CameraMode)Enum.Parse(typeof(CameraManager.CameraMode), arg, true);
                    break;
                case "map": MapView.MapIsEnabled = arg == "on"; break;
                case "pause": FlightDriver.Pause = arg == "on"; break;
                case "volume": GameSettings.SHIP_VOLUME = float.Parse(arg, IC); break;
                case "mouse": Input.SetMouse(float.Parse(w[1], IC), float.Parse(w[2], IC)); break;
                case "mousebutton": Input.SetMouseButton(0, arg == "down"); break;
                case "hotkey": Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), arg, true), w[2] == "down"); break;
                case "wheel": Input.SetScroll(float.Parse(arg, IC)); break;
                // The value is every word from the fifth on, joined by single spaces. "set A
                // MissileFire team Red   Two" writes "Red Two", and a command with exactly four
                // words writes an empty value.
                case "set": Set(w[1], w[2], w[3], string.Join(" ", w, 4, w.Length - 4)); break;
                case "screen": Console.WriteLine(ScreenText); break;
                case "svg": File.WriteAllText(arg, Svg()); Console.WriteLine("wrote " + arg); break;
                case "status": Console.WriteLine(Status()); break;
                default: throw new ArgumentException("unknown command " + w[0]);
            }
        }

        private JSI.SmarterButton Button(string name)
        {
            Transform t = Prop.FindModelTransform(name);
            JSI.SmarterButton b = t != null ? t.GetComponent<JSI.SmarterButton>() : null;
            if (b == null) throw new ArgumentException("no button " + name);
            return b;
        }

        /// <summary>
        /// globalButtons is a comma-separated list with names trimmed, indexed from 0. For "up,
        /// down,enter" the number 1 gives "down"; a number past the end throws.
        /// </summary>
        private JSI.SmarterButton GlobalButton(string number)
        {
            return Button(Monitor.globalButtons.Split(',')[int.Parse(number, IC)].Trim());
        }

        /// <summary>
        /// The target is the vessel itself for "Vessel". Otherwise it is the first part module, in
        /// part order, with exactly that type name. Failing that, it is a component of that type on
        /// the vessel's GameObject, and FindType throws if no such type exists.
        /// </summary>
        private void Set(string vesselName, string module, string member, string value)
        {
            Vessel v = FindVessel(vesselName);
            if (v == null) throw new ArgumentException("no vessel " + vesselName);
            object target = module == "Vessel" ? v : null;
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (target == null && m.GetType().Name == module) target = m;
            if (target == null) target = v.gameObject.GetComponent(FindType(module, typeof(Component)));
            if (target == null) throw new ArgumentException(vesselName + " has no " + module);
            SetMember(target, member, value);
        }

        public string ScreenText { get { return Monitor != null ? Monitor.ScreenText : string.Empty; } }

        /// <summary>
        /// Reads an instance field, public or not, by name; a null object gives null. A field
        /// private to a base class is not found, and a name that is not found makes the call throw.
        /// </summary>
        private static object Private(object o, string field)
        {
            return o == null ? null : o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        // active page, BDArmory windows, wheel zoom sensitivity, screen anisoLevel, font filter
        // modes, and the mutes of BDArmory's RWR and missile warning sources
        public string Status()
        {
            StringBuilder sb = new StringBuilder();
            // Each item prints "-" when what it reads is missing, so the keys never change. Right
            // after Start with no vessels the line is "page=- bdaWindows=shown wheelZoom=- aniso=-
            // fonts= rwrMuted=- warningMuted=-".
            sb.Append("page=").Append(Monitor != null && Monitor.ActivePage != null ? Monitor.ActivePage.name : "-");
            sb.Append(" bdaWindows=").Append(BDArmorySetup.GAME_UI_ENABLED ? "shown" : "hidden");
            sb.Append(" wheelZoom=").Append(InternalCam != null ? InternalCam.mouseZoomSensitivity.ToString("0.##", IC) : "-");
            RenderTexture rt = Private(Monitor, "screenTexture") as RenderTexture;
            sb.Append(" aniso=").Append(rt != null ? rt.anisoLevel.ToString(IC) : "-");
            sb.Append(" fonts=");
            IEnumerable fonts = Private(Private(Monitor, "textRenderer"), "fontRenderer") as IEnumerable;
            if (fonts != null) foreach (object f in fonts) sb.Append(((Texture2D)Private(f, "fontTexture")).filterMode).Append(';');
            Vessel own = FlightGlobals.ActiveVessel;
            RadarWarningReceiver rwr = own != null ? own.FindPartModuleImplementing<RadarWarningReceiver>() : null;
            AudioSource rwrAudio = Private(rwr, "audioSource") as AudioSource;
            MissileFire wm = own != null ? own.FindPartModuleImplementing<MissileFire>() : null;
            sb.Append(" rwrMuted=").Append(rwrAudio != null ? rwrAudio.mute.ToString() : "-");
            sb.Append(" warningMuted=").Append(wm != null && wm.warningAudioSource != null ? wm.warningAudioSource.mute.ToString() : "-");
            return sb.ToString();
        }

        /// <summary>
        /// Returns more than a colour. The text closes the attribute it is placed in and adds
        /// stroke-opacity and fill-opacity, leaving the final closing quote to the caller's format
        /// string. For Color(1,0,0,0.5) in fill="{2}" the result is fill="rgb(255,0,0)"
        /// stroke-opacity="0.5" fill-opacity="0.5".
        /// </summary>
        private static string Rgb(Color c)
        {
            Color32 k = c;
            return "rgb(" + k.r + "," + k.g + "," + k.b + ")\" " + "stroke-opacity=\"" + c.a.ToString("0.##", IC) + "\" fill-opacity=\"" + c.a.ToString("0.##", IC);
        }

        /// <summary>
        /// The screen as SVG: the background (clear colour, a blitted feed, the line segments),
        /// then the text with its colour tags applied, [hw] at half width and [[] shown as [.
        /// </summary>
        public string Svg()
        {
            // Needs a monitor with a screen texture; without one this throws, and the svg command
            // reports the error.
            RenderTexture rt = (RenderTexture)Private(Monitor, "screenTexture");
            // cw and ch are the pixel size of one character cell: a 640 by 640 texture on a 40 by
            // 20 screen gives 16 by 32.
            float cw = (float)rt.width / Monitor.screenWidth, ch = (float)rt.height / Monitor.screenHeight;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(IC, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\">\n", rt.width, rt.height);
            sb.AppendFormat(IC, "<rect width=\"{0}\" height=\"{1}\" fill=\"{2}\"/>\n", rt.width, rt.height, Rgb(rt.clearColor));
            if (rt.blitSource != null)
                sb.AppendFormat(IC, "<rect width=\"{0}\" height=\"{1}\" fill=\"rgb(40,60,40)\"/><text x=\"8\" y=\"{2}\" fill=\"gray\" font-family=\"monospace\" font-size=\"12\">feed: {3}</text>\n",
                    rt.width, rt.height, rt.height - 8, rt.blitSource.name);
            foreach (RenderTexture.Segment s in rt.segments)
                sb.AppendFormat(IC, "<line x1=\"{0:0.#}\" y1=\"{1:0.#}\" x2=\"{2:0.#}\" y2=\"{3:0.#}\" stroke=\"{4}\" stroke-width=\"1\"/>\n",
                    s.a.x, s.a.y, s.b.x, s.b.y, Rgb(s.color));
            string[] lines = (ScreenText ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            for (int row = 0; row < lines.Length; row++)
            {
                // The baseline sits at 0.8 of the row: with ch 32, row 0 is drawn at y 25.6 and
                // row 1 at 57.6.
                float x = 0f, y = (row + 0.8f) * ch;
                bool half = false;
                Color color = Color.white;
                string line = lines[row];
                StringBuilder run = new StringBuilder();
                float runX = 0f;
                // Writes the pending run as one text element and starts the next run at the
                // current x. Leading spaces shift it right by their cell widths, trailing spaces
                // are dropped, and an all-space run writes nothing. x is doubled for half width
                // because of the 0.5 scale: at runX 100 with cw 16, x is 200, drawn at 100. Three
                // characters get textLength 48, scaled to 24. The font size is the smaller of
                // 0.8·ch and cw/0.6, which is 25.6 for cw 16 and ch 32.
                Action flush = () =>
                {
                    string t = run.ToString(), trimmed = t.Trim();
                    float w = half ? cw / 2 : cw;
                    if (trimmed.Length > 0)
                        // a half-width run is drawn at full width in a space squeezed to half
                        sb.AppendFormat(IC, "<text x=\"{0:0.#}\" y=\"{1:0.#}\" textLength=\"{2:0.#}\" lengthAdjust=\"spacingAndGlyphs\"{3} font-family=\"monospace\" font-size=\"{4:0.#}\" fill=\"{5}\" xml:space=\"preserve\">{6}</text>\n",
                            (runX + (t.Length - t.TrimStart().Length) * w) * (half ? 2 : 1), y, trimmed.Length * cw,
                            half ? " transform=\"scale(0.5 1)\"" : string.Empty, Mathf.Min(ch * 0.8f, cw / 0.6f), Rgb(color), System.Security.SecurityElement.Escape(trimmed));
                    run.Clear();
                    runX = x;
                };
                for (int i = 0; i < line.Length; i++)
                {
                    // A '[' opens a tag only when a ']' follows later on the line, and the tag
                    // runs up to the first such ']', so "[[]" yields the tag "[". An unmatched '['
                    // is plain text.
                    int close = line[i] == '[' ? line.IndexOf(']', i + 1) : -1;
                    string tag = close > i ? line.Substring(i + 1, close - i - 1) : null;
                    if (tag == "[") { run.Append('['); x += half ? cw / 2 : cw; i = close; continue; }
                    // Only these tags change the style. Other bracketed text such as "[b]" falls
                    // through and is drawn character by character, brackets included. A colour
                    // needs exactly eight hex digits (red, green, blue, alpha), so "[#00ff0080]"
                    // gives green at opacity 0.5. A shorter colour or a font tag is consumed
                    // without effect.
                    if (tag != null && (tag == "hw" || tag == "/hw" || tag.StartsWith("#") || tag.StartsWith("font")))
                    {
                        flush();
                        if (tag == "hw") half = true;
                        else if (tag == "/hw") half = false;
                        else if (tag.StartsWith("#") && tag.Length == 9)
                            color = new Color32(Convert.ToByte(tag.Substring(1, 2), 16), Convert.ToByte(tag.Substring(3, 2), 16),
                                Convert.ToByte(tag.Substring(5, 2), 16), Convert.ToByte(tag.Substring(7, 2), 16));
                        runX = x;
                        i = close;
                        continue;
                    }
                    run.Append(line[i]);
                    x += half ? cw / 2 : cw;
                }
                flush();
            }
            sb.Append("</svg>\n");
            return sb.ToString();
        }
    }
}
