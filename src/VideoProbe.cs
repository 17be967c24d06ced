/*
 * Inspects the window whose numeric handle is the first command-line argument and writes one JSON
 * object to standard output, listing either its browser-style tabs or the video elements visible
 * in it. Probe first searches the UI Automation tree, narrowing it to the largest visible Document
 * and keeping Group, Custom or Pane elements whose localized control type reads as video. When
 * that search finds no video or no title, BrowserVideos walks the IAccessible tree and reads
 * attribute text through raw COM vtable calls. Main sets the shared diagnostics flag before Probe
 * reads it, and AppId adds the process's application user model id to the result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Accessibility;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;

[ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface AccessibleService
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of throwing, so callers test it with &gt;=
    /// 0.
    /// </summary>
    [PreserveSig]
    int QueryService(ref Guid service, ref Guid iid, out IntPtr result);
}

class VideoProbe
{
    /// <summary>
    /// Set by Main from the second argument; when true, Probe collects up to 70 descendant elements
    /// into candidates.
    /// </summary>
    static bool diagnostics;

    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// AppId calls this twice: once with a null buffer to learn the length, then with a buffer of
    /// that capacity.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetApplicationUserModelId(IntPtr process, ref uint length, StringBuilder value);
    [DllImport("oleacc.dll")] static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint id, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IAccessible accessible);
    [DllImport("oleacc.dll")]
    static extern int AccessibleChildren([MarshalAs(UnmanagedType.Interface)] IAccessible accessible, int start, int count,
        [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] object[] children, out int obtained);

    /// <summary>
    /// Signatures for calling entries read straight out of a COM vtable; each takes the interface
    /// pointer as its explicit first argument, as stdcall COM methods do.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int AttributesCall(IntPtr self, out IntPtr attributes);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int UniqueCall(IntPtr self, out int value);

    /// <summary>
    /// Joins the runtime id integers with dots, so {42, 7, 3} becomes "42.7.3"; Tabs uses this as
    /// the tab identifier.
    /// </summary>
    static string TabKey(AutomationElement element) { return string.Join(".", Array.ConvertAll(element.GetRuntimeId(), i => i.ToString())); }

    // Chromium/WebView task-tab discovery.  A SelectionItem may also live inside
    // a web page (comboboxes).  Accept only SelectionItems outside the rendered
    // Document subtree; this keeps scripting-host chrome and page controls apart.
    static List<AutomationElement> BrowserTabs(IntPtr hwnd)
    {
        List<AutomationElement> result = new List<AutomationElement>();
        AutomationElement root = AutomationElement.FromHandle(hwnd);
        // Every TabItem descendant is a candidate; the ancestor walk and pattern check below
        // decide whether it counts as a tab.
        foreach (AutomationElement candidate in root.FindAll(TreeScope.Descendants,
                     new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem)))
        {
            bool inDocument = false;
            AutomationElement parent = TreeWalker.ControlViewWalker.GetParent(candidate);
            int depth = 0;
            // Climbs at most 40 ancestors and stops at a Document, which rejects the candidate, at
            // the window root, or at a null parent; if no Document is met within 40 levels, the
            // tab counts as outside the page.
            while (parent != null && depth++ < 40)
            {
                if (parent.Current.ControlType == ControlType.Document) { inDocument = true; break; }
                if (parent.Equals(root)) break;
                parent = TreeWalker.ControlViewWalker.GetParent(parent);
            }
            Object ignored;
            // TryGetCurrentPattern serves only as a presence test; Tabs fetches the pattern again.
            if (!inDocument && candidate.TryGetCurrentPattern(SelectionItemPattern.Pattern, out ignored))
                result.Add(candidate);
        }
        return result;
    }

    /// <summary>
    /// Builds the --tabs output, a tabs list whose entries hold the dotted runtime id, the tab's
    /// name and whether it is selected.
    /// </summary>
    static object Tabs(long handle)
    {
        List<object> tabs = new List<object>();
        foreach (AutomationElement tab in BrowserTabs(new IntPtr(handle)))
        {
            // BrowserTabs admitted each element only after it reported this pattern; any exception
            // here reaches the catch in Main.
            SelectionItemPattern selection = (SelectionItemPattern)tab.GetCurrentPattern(SelectionItemPattern.Pattern);
            tabs.Add(new {
                tabId = TabKey(tab), name = tab.Current.Name,
                current = selection.Current.IsSelected
            });
        }
        return new { tabs = tabs };
    }

    // Chromium and Edge WebView do not advertise complete media objects through
    // UI Automation.  Their renderer accessibility tree still exposes actual
    // media objects through IAccessible's "tag:video" alias.  Invisible and
    // offscreen nodes are skipped together with their subtrees.
    static void BrowserVideos(IntPtr hwnd, List<object> videos, ref string title)
    {
        // The same interface id goes to AccessibleObjectFromWindow and, below, serves as the
        // service id in QueryService.
        Guid iid = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
        IAccessible root;
        // A negative HRESULT or a null root ends the pass with no videos added and title
        // unchanged.
        if (AccessibleObjectFromWindow(hwnd, 0xFFFFFFFC, ref iid, out root) < 0 || root == null) return;
        Stack<IAccessible> stack = new Stack<IAccessible>();
        stack.Push(root);
        int visited = 0;
        // Depth-first walk bounded at 8000 popped nodes; skipped and failing nodes still count
        // toward the limit.
        while (stack.Count > 0 && visited++ < 8000)
        {
            IAccessible node = stack.Pop();
            // The empty catch swallows any COM failure on a node, dropping that node and its
            // unpushed children while the rest of the stack continues.
            try
            {
                // A skipped node's children are never pushed, which prunes its whole subtree.
                int state = Convert.ToInt32(node.get_accState(0));
                if ((state & (0x10000 | 0x8000)) != 0) continue; // offscreen or invisible
                int role = Convert.ToInt32(node.get_accRole(0));
                // Title is filled only while it is still empty, so the first role 15 node in walk
                // order with a non-empty name sets it.
                if (role == 15 && String.IsNullOrEmpty(title))
                    title = node.get_accName(0) ?? "";
                if (role == 20)
                {
                    // The as cast performs a COM QueryInterface; nodes without this interface are
                    // not checked for attributes.
                    AccessibleService service = node as AccessibleService;
                    if (service != null)
                    {
                        Guid accessible2Iid = new Guid("E89F726E-C4F4-4C19-BB19-B647D7FA8478");
                        IntPtr accessible2;
                        if (service.QueryService(ref iid, ref accessible2Iid, out accessible2) >= 0 && accessible2 != IntPtr.Zero)
                        {
                            try
                            {
                                // A COM object's first pointer-sized word is its vtable, and slots
                                // are read at index times IntPtr.Size, so the offsets hold for
                                // both 32-bit and 64-bit processes.
                                IntPtr vtable = Marshal.ReadIntPtr(accessible2);
                                AttributesCall get = (AttributesCall)Marshal.GetDelegateForFunctionPointer(
                                    Marshal.ReadIntPtr(vtable, 45 * IntPtr.Size), typeof(AttributesCall));
                                IntPtr value;
                                // The caller owns the returned BSTR, so it is freed in finally
                                // even if conversion throws.
                                if (get(accessible2, out value) >= 0 && value != IntPtr.Zero)
                                {
                                    string text;
                                    try { text = Marshal.PtrToStringBSTR(value); }
                                    finally { Marshal.FreeBSTR(value); }
                                    // The leading semicolon lets an entry at the very start match,
                                    // so "tag:video;display:block;" becomes
                                    // ";tag:video;display:block;" and is found.
                                    if ((";" + text).IndexOf(";tag:video;", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        int x, y, width, height;
                                        node.accLocation(out x, out y, out width, out height, 0);
                                        // The same 80 by 45 minimum as Visible, so both passes
                                        // ignore small media elements.
                                        if (width >= 80 && height >= 45)
                                        {
                                            UniqueCall unique = (UniqueCall)Marshal.GetDelegateForFunctionPointer(
                                                Marshal.ReadIntPtr(vtable, 41 * IntPtr.Size), typeof(UniqueCall));
                                            // The HRESULT is ignored, and uniqueId goes into a
                                            // one-element array so runtimeId has the same array
                                            // shape as UI Automation runtime ids.
                                            int uniqueId; unique(accessible2, out uniqueId);
                                            videos.Add(new { type = "video", name = node.get_accName(0) ?? "", runtimeId = new[] { uniqueId },
                                                             x = x, y = y, width = width, height = height });
                                            // Ends the whole walk at 32 videos, the same cap as in
                                            // Probe; the enclosing finally still releases the
                                            // interface.
                                            if (videos.Count >= 32) return;
                                        }
                                    }
                                }
                            }
                            finally { Marshal.Release(accessible2); }
                        }
                    }
                }
                // Children are capped at 1500 per node to bound the buffer allocation.
                int childCount = Math.Min(node.accChildCount, 1500);
                if (childCount > 0)
                {
                    object[] children = new object[childCount];
                    int obtained;
                    // Pushing in reverse makes the first child pop first, which keeps document
                    // order; entries that are not IAccessible objects are not descended.
                    if (AccessibleChildren(node, 0, childCount, children, out obtained) >= 0)
                        for (int i = obtained - 1; i >= 0; i--)
                            if (children[i] is IAccessible) stack.Push((IAccessible)children[i]);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns the application user model id, or an empty string when the process cannot be opened,
    /// reports no length or one over 4096, or the call fails.
    /// </summary>
    static string AppId(uint pid)
    {
        IntPtr process = OpenProcess(0x1000, false, pid); // QUERY_LIMITED
        if (process == IntPtr.Zero) return "";
        try
        {
            // This call passes a null buffer only to receive the required length; its return code
            // is ignored.
            uint length = 0; GetApplicationUserModelId(process, ref length, null);
            if (length == 0 || length > 4096) return "";
            StringBuilder value = new StringBuilder((int)length);
            // Zero means success; the finally closes the handle on every path after a successful
            // open.
            return GetApplicationUserModelId(process, ref length, value) == 0 ? value.ToString() : "";
        }
        catch { return ""; }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// Reads only cached properties, so elements must come from FindAll calls made while Probe's
    /// cache request is active; an element counts when it is on screen and at least 80 by 45.
    /// </summary>
    static bool Visible(AutomationElement e)
    {
        AutomationElement.AutomationElementInformation cached = e.Cached;
        return !cached.IsOffscreen && !cached.BoundingRectangle.IsEmpty
               && cached.BoundingRectangle.Width >= 80 && cached.BoundingRectangle.Height >= 45;
    }

    /// <summary>
    /// Trims and lowercases before matching, so " Video Player " matches; null is treated as empty
    /// and rejected.
    /// </summary>
    static bool VideoRole(string value)
    {
        switch ((value ?? "").Trim().ToLowerInvariant())
        {
            case "video": case "video player": case "视频": case "視頻": case "视频播放器":
            case "vidéo": case "vídeo": case "ビデオ": case "動画": case "동영상": case "비디오": case "видео":
                return true;
            default: return false;
        }
    }

    static object Probe(long handle)
    {
        IntPtr hwnd = new IntPtr(handle);
        // The pid is read before the window check, so the unavailable result also carries it.
        uint pid; GetWindowThreadProcessId(hwnd, out pid);
        List<object> videos = new List<object>();
        List<object> candidates = new List<object>();
        string title = "";
        string reason = "";
        // A window that no longer exists or is minimized returns early with reason unavailable, an
        // empty appId and no candidates field.
        if (!IsWindow(hwnd) || IsIconic(hwnd)) return new { hwnd = handle.ToString(), pid = pid, videos = videos, title = title, appId = "", reason = "unavailable" };
        try
        {
            // Caching these five properties of each found element lets Visible, VideoRole and the
            // diagnostics dump read Cached values without further calls to the target process.
            CacheRequest cache = new CacheRequest();
            cache.TreeScope = TreeScope.Element;
            cache.Add(AutomationElement.NameProperty);
            cache.Add(AutomationElement.ControlTypeProperty);
            cache.Add(AutomationElement.LocalizedControlTypeProperty);
            cache.Add(AutomationElement.BoundingRectangleProperty);
            cache.Add(AutomationElement.IsOffscreenProperty);
            using (cache.Activate())
            {
                AutomationElement root = AutomationElement.FromHandle(hwnd);
                if (diagnostics)
                {
                    // The diagnostics dump records at most 70 descendants in tree order, all from
                    // cached properties.
                    foreach (AutomationElement node in root.FindAll(TreeScope.Descendants, Condition.TrueCondition))
                    {
                        AutomationElement.AutomationElementInformation cached = node.Cached;
                        candidates.Add(new { control = cached.ControlType.ProgrammaticName, localized = cached.LocalizedControlType,
                                             name = cached.Name, offscreen = cached.IsOffscreen, rect = cached.BoundingRectangle.ToString() });
                        if (candidates.Count >= 70) break;
                    }
                }
                // The primary Document is the largest visible one.  Hidden
                // cached tabs can also expose Document objects, but their
                // video must not make a nonselected tab producible.
                AutomationElementCollection documents = root.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));
                AutomationElement primaryDocument = null;
                double primaryArea = 0;
                foreach (AutomationElement document in documents)
                {
                    if (!Visible(document)) continue;
                    Rect rect = document.Cached.BoundingRectangle;
                    double area = rect.Width * rect.Height;
                    // Because the comparison is strictly greater, the first document wins a tie;
                    // areas of 960000 and 120000 pick the first.
                    if (area > primaryArea) { primaryArea = area; primaryDocument = document; }
                }
                if (primaryDocument != null)
                {
                    // Narrowing root restricts the video search to the primary page; with no
                    // visible Document, the whole window is searched and title stays empty.
                    root = primaryDocument;
                    title = primaryDocument.Cached.Name ?? "";
                }
                // Electron exposes Video.js as a Group whose localized type is
                // "视频播放器"; native media elsewhere may be Custom/Pane.  Keep
                // this provider-name-free and structural.
                AutomationElementCollection all = root.FindAll(TreeScope.Descendants,
                    new OrCondition(
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Group),
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Custom),
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Pane)));
                foreach (AutomationElement e in all)
                {
                    if (!Visible(e)) continue;
                    if (!VideoRole(e.Cached.LocalizedControlType)) continue;
                    Rect rect = e.Cached.BoundingRectangle;
                    // runtimeId here is the full UI Automation runtime id array, whereas
                    // BrowserVideos reports a one-element array.
                    videos.Add(new { type = e.Cached.LocalizedControlType, name = e.Cached.Name ?? "", runtimeId = e.GetRuntimeId(),
                                     x = rect.X, y = rect.Y, width = rect.Width, height = rect.Height });
                    if (videos.Count >= 32) break;
                }
            }
        }
        catch (Exception ex) { reason = ex.GetType().Name; }
        // The accessibility pass runs when UI Automation found no video or no title; its videos are
        // kept only when UI Automation found none, as both passes see the same media.
        if (videos.Count == 0 || String.IsNullOrEmpty(title))
        {
            // When UI Automation already found videos, a throwaway list receives the accessibility
            // results, so only title can change; exceptions from this pass are discarded.
            try { BrowserVideos(hwnd, videos.Count == 0 ? videos : new List<object>(), ref title); }
            catch { }
        }
        // AppId is looked up only here, after both passes, and the reason is empty unless UI
        // Automation threw.
        return new { hwnd = handle.ToString(), pid = pid, videos = videos, title = title, appId = AppId(pid), reason = reason, candidates = candidates };
    }

    /// <summary>
    /// The main thread runs in a multithreaded COM apartment, where all UI Automation and
    /// IAccessible calls below are made.
    /// </summary>
    [MTAThread]
    static int Main(string[] args)
    {
        // UTF8Encoding(false) writes UTF-8 without a byte-order mark, so output begins with the
        // JSON brace and non-Latin names pass through intact.
        Console.OutputEncoding = new UTF8Encoding(false);
        // Any failure, including a missing or non-numeric handle, writes a fixed JSON fallback and
        // returns exit code 1.
        try
        {
            if (args.Length < 1) throw new Exception("Window handle required");
            // Only the second argument is examined, so --diagnostics and --tabs cannot be
            // combined.
            diagnostics = args.Length > 1 && args[1] == "--diagnostics";
            long handle = long.Parse(args[0]);
            object result = args.Length > 1 && args[1] == "--tabs" ? Tabs(handle) : Probe(handle);
            // JavaScriptSerializer turns the anonymous objects into JSON keyed by their property
            // names.
            Console.Write(new JavaScriptSerializer().Serialize(result));
            return 0;
        }
        catch (Exception) { Console.Write("{\"videos\":[],\"reason\":\"probe_failed\"}"); return 1; }
    }
}
