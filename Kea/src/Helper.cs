using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Kea.Shared;
using Kea.Shared.Windows;
using Microsoft.Extensions.DependencyInjection;
using Rhino;

namespace Kea
{
    public static class Helper
    {
        public static readonly object archiveLock = new object();

        public static void InitialiseUiContext() => Kea.Shared.Helper.InitialiseUiContext();

        public static Settings DeserialiseSettings(ILogger logger, string folderOverride = null) => Kea.Shared.Helper.DeserialiseSettings(logger, folderOverride);

        /// <summary>
        /// Runs the action on the UI thread; waitForCompletion waits for it to finish.
        /// </summary>
        public static void RunOnUiThread(Action action, bool waitForCompletion = true, ILogger logger = null,
            [CallerMemberName] string caller = null, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0)
            => Kea.Shared.Helper.RunOnUiThread(action, waitForCompletion, logger, caller, filePath, lineNumber);

        public static T RunOnUiThread<T>(Func<T> func, bool waitForCompletion = true, ILogger logger = null,
            [CallerMemberName] string caller = null, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0)
            => Kea.Shared.Helper.RunOnUiThread(func, waitForCompletion, logger, caller, filePath, lineNumber);
        private static IServiceProvider serviceProvider;
        public static IServiceProvider ServiceProvider
        {
            get { return serviceProvider; }
            set
            {
                serviceProvider = value;
            }
        }
        
        public static HttpClient CreateHttpClient(ILogger logger)
        {
            try
            {
                return ServiceProvider.GetService<IHttpClientFactory>().CreateClient();
            }
            catch (Exception ex)
            {
                logger?.Log("Unable to create client", ex);
                return null;
            }
        }

        public static async Task<string> GetStringFromEndpoint(string url, ILogger logger, string actionDescription, int timeoutMs, bool notFoundShouldBeLogged = true)
        {
            try
            {               
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";

                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;

                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            return await reader.ReadToEndAsync();
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                switch (wex.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        if (wex.Response is HttpWebResponse response)
                        {
                            switch (response.StatusCode)
                            {
                                case HttpStatusCode.NotFound:
                                        if (notFoundShouldBeLogged)
                                        {
                                            logger?.Log("Resource not found (404).", wex, "url", url);
                                        }
                                        return string.Empty;
                                    
                                case HttpStatusCode.Forbidden:
                                    logger?.Log("Access forbidden (403).", wex, "url", url);
                                    return string.Empty;

                                case HttpStatusCode.Unauthorized:
                                    logger?.Log("Unauthorized (401).", wex, "url", url);
                                    return string.Empty;

                                default:
                                    logger?.Log("ProtocolError", wex, "StatusCode", response.StatusCode.ToString(), "url", url);
                                    break;
                            }
                        }
                        else
                        {
                            logger?.Log("Unhandled WebException", wex, "Status", wex.Status, "url", url);
                        }
                        break;

                    case WebExceptionStatus.Timeout:
                        logger?.Log("The request timed out.", wex, "url", url);
                        break;

                    case WebExceptionStatus.ConnectFailure:
                        logger?.Log("Failed to connect to the server.", wex, "url", url);
                        break;

                    case WebExceptionStatus.NameResolutionFailure:
                        logger?.Log("Failed to resolve server name (DNS issue).", wex, "url", url);
                        break;

                    case WebExceptionStatus.SecureChannelFailure:
                        logger?.Log("SSL/TLS handshake failed. Check certs.", wex, "url", url);
                        break;

                    default:
                        logger?.Log("Unhandled WebException", wex, "Status", wex.Status, "url", url);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger?.Log($"Error when trying to {actionDescription}", ex, "url", url);
            }
            return null;
        }

        /// <summary>
        ///   Positions the object on the first free, readable-height spot just beside the visible region using full width.
        /// </summary>
        /// <param name="targetDoc"> The Grasshopper document this cloned component is added to.</param>
        /// <param name="clonedObj">Object to reposition.</param>
        /// <param name="widthOverride">
        ///   If non-zero, overrides <c>clonedObj.Attributes.Bounds.Width</c>. Use this
        ///   for nodes that may grow once they're rendered (e.g., groups).
        /// </param>
        /// <param name="margin">Extra spacing to the right of overlapping objects.</param>
        public static void ApplyFreeSpotRepositioning(
            GH_Document targetDoc,
            IGH_DocumentObject clonedObj,
            float widthOverride,
            float margin)
        {
            // A null object is ignored; a non-null object with null Attributes would throw on the
            // next line, since the later null check comes too late to guard it.
            if (clonedObj == null) return;

            var rect   = clonedObj.Attributes.Bounds;
            // Zero means "no override", so the real bounds width is used and extraWidth below
            // works out to 0.
            if (widthOverride == 0)
            {
                widthOverride = rect.Width;
            }

            var canvas = Instances.ActiveCanvas;
            // With no active canvas (a headless or console run) the object is left at its pasted
            // position.
            if (canvas == null) return;                 // headless / console run

            var visible = canvas.Viewport.VisibleRegion;

            // Original center we want to be near
            float desiredCenterX = (float)(visible.Left + 20 + rect.Width / 2);
            float desiredCenterY = (float)(visible.Top  + visible.Height/ 2);

            // Find a clear x/y spot for its top‑left corner.
            float testX = FindNonOverlappingPosition(
                desiredCenterX,
                desiredCenterY,
                rect,
                targetDoc.Objects,
                margin,
                0);

            // New top‑left ------------------------------------------------------
            float currX   = rect.X + rect.Width / 2;    // component’s original center
            float currY   = rect.Y + rect.Height / 2;

            // Example: a centre at 100 and testX 340 give deltaX 240, so every edge and the pivot
            // move 240 units right.
            float deltaX = testX - currX;               // how far to move it
            float deltaY = desiredCenterY - currY;      

            // The component’s current geometry
            var pivotOriginal = clonedObj.Attributes.Pivot;   // X/Y of the pin point
            var boundsOriginal = clonedObj.Attributes.Bounds; // X/Y + W/H (W/H fixed)

            /* ------------------------------------------------------------------
            * 1. Slide the whole thing so the *centre* is where we want it
            * ------------------------------------------------------------------*/
            var shifted = boundsOriginal;
            shifted.X += deltaX;      // left edge right/left by deltaX
            shifted.Y += deltaY;      // top  edge down/up by deltaY
            // NOTE:  W/H stay intact → component’s aspect ratio unchanged

            /* ------------------------------------------------------------------
            * 2. Optionally “stretch” the right edge by extending the pivot
            * ------------------------------------------------------------------
            *
            *    (widthOverride - original.Width) is how many extra pixels you
            *    want on the right.
            */
            float extraWidth = widthOverride - boundsOriginal.Width;        // 0 if you don’t stretch

            clonedObj.Attributes.Bounds  = shifted;                    // new Rectangle
            clonedObj.Attributes.Pivot = new PointF(                   // new PointF
                pivotOriginal.X + deltaX + extraWidth,          // put grip where you want
                pivotOriginal.Y + deltaY);

            clonedObj.Attributes?.ExpireLayout();
        }

        /// <summary>
        ///   Positions one or more objects on the first free, readable-height spot just beside the visible region using full width.
        /// </summary>
        public static void ApplyFreeSpotRepositioning(
            GH_Document targetDoc,
            IEnumerable<IGH_DocumentObject> clonedObjsArg,
            float expandMargin = 0) // <–– 0 by default
        {
            // Null or empty input does nothing; ToArray stops the sequence from being enumerated
            // again in the loop below.
            if (clonedObjsArg == null || !clonedObjsArg.Any()) return;
            var objs = clonedObjsArg.ToArray();

            // --- 1. Compute bounding box that covers every pasted object ---
            RectangleF selectionBounds;

            // A single object uses its own bounds, so expandMargin only affects selections of two
            // or more objects.
            if (objs.Length == 1)
            {
                var obj = objs.First();
                selectionBounds = obj.Attributes.Bounds;
            }
            else
            {
                selectionBounds = ComputeBoundingBox(objs, expandMargin);
            }

            // --- 2. Move that bounding box into the current viewport ---
            var canvas = Instances.ActiveCanvas;
            if (canvas == null) return; // safety for headless tests

            var visible = canvas.Viewport.VisibleRegion;

            float desiredCenterX = (float)visible.Left + 20 + selectionBounds.Width / 2f;
            float desiredCenterY = (float)(visible.Top + visible.Height / 2);
            // A fixed 10-unit gap is used here, not expandMargin; expandMargin only widens the box
            // that is tested for overlaps.
            float testX = FindNonOverlappingPosition(desiredCenterX, desiredCenterY, selectionBounds, targetDoc.Objects, 10, 0);

            // Original single-item centre
            float currX = selectionBounds.X + selectionBounds.Width  / 2f;
            float currY = selectionBounds.Y + selectionBounds.Height / 2f;

            // How far we must shift
            float deltaX = testX - currX;
            float deltaY = desiredCenterY - currY;

            // --- 3. Displace each object by the same delta (relative layout preserved) ---
            foreach (var obj in objs)
            {
                var pivotOriginal = obj.Attributes.Pivot;
                var bounds        = obj.Attributes.Bounds;

                // Bounds shift (size unchanged)
                var newBounds = new RectangleF(bounds.X + deltaX,
                                            bounds.Y + deltaY,
                                            bounds.Width,
                                            bounds.Height);

                // Pivot shift
                var newPivot = new PointF(pivotOriginal.X + deltaX,
                                        pivotOriginal.Y + deltaY);

                obj.Attributes.Bounds = newBounds;
                obj.Attributes.Pivot  = newPivot;
                obj.Attributes?.ExpireLayout();
            }
        }
        
        /// <summary>
        /// Computes a bounding rectangle around a collection of GH objects.
        /// </summary>
        private static RectangleF ComputeBoundingBox(IEnumerable<IGH_DocumentObject> objects, float expandMargin = 0)
        {
            // RectangleF.Empty marks "nothing yet", so the first bounds are taken as they are
            // rather than merged with a box at (0,0).
            var bounds = RectangleF.Empty;

            foreach (var obj in objects)
            {
                // Objects without attributes add nothing; if none have attributes the result stays
                // Empty and no margin is added.
                if (obj.Attributes is null) continue;

                bounds = bounds.IsEmpty
                    ? obj.Attributes.Bounds
                    : RectangleF.Union(bounds, obj.Attributes.Bounds);
            }

            // The margin is added on every side. Example: a margin of 5 turns a 100×40 box at
            // (0,0) into 110×50 at (-5,-5).
            if (bounds != RectangleF.Empty && expandMargin > 0)
            {
                bounds = new RectangleF(
                    bounds.X      - expandMargin,
                    bounds.Y      - expandMargin,
                    bounds.Width  + 2 * expandMargin,
                    bounds.Height + 2 * expandMargin);
            }

            return bounds;
        }

        /// <summary>
        /// Finds an x position nearby that doesn’t overlap with existing objects,
        /// adjusting X until there’s enough room.
        /// </summary>
        public static float FindNonOverlappingPosition(
            float x,
            float y,
            RectangleF bounds,
            IEnumerable<IGH_DocumentObject> existingObjects,
            float margin,
            float widthOverride = 0)
        {
            // Only the width can be overridden; the height always comes from bounds.
            float width  = widthOverride == 0 ? bounds.Width : widthOverride;   // selection’s footprint

            RectangleF testRect = new RectangleF(x - width/2, 
                                                y - bounds.Height/2, 
                                                width,
                                                bounds.Height);

            // Each pass moves right past the right-most edge it hit, so x only ever grows. The
            // loop ends once a pass finds no overlap, but it re-checks every existing object each
            // time.
            while (true)
            {
                float furtherRight = x;
                bool overlapFound = false;

                foreach (var obj in existingObjects)
                {
                    if (obj.Attributes == null)
                        continue;

                    RectangleF objBounds = obj.Attributes.Bounds;
                    if (testRect.IntersectsWith(objBounds))
                    {
                        overlapFound = true;
                        // Taking the largest Right among all the hits steps past several
                        // overlapping objects in one pass.
                        furtherRight = Math.Max(furtherRight, objBounds.Right);
                    }
                }

                if (!overlapFound)
                    break;

                // Adjust the centre X so the box's left edge lands a margin to the right of the
                // largest overlapping object
                x = furtherRight + margin + width / 2;
                testRect.X = x - width/2; // make room for a selection
            }

            return x;
        }
    
        /// <summary>
        /// Determines if this plugin version is compatible with the new RhinoCode Plugin functionality.
        /// Ie. it is RhinoCommon 8.18+
        /// </summary>
        public static bool NewRhinoCodePluginFunctionality =>
            RhinoApp.Version.Major > 8 || (RhinoApp.Version.Major == 8 && RhinoApp.Version.Minor >= 18);
        
        /// <summary>
        /// Returns the domain part of the user's email if, and only if, it differs
        /// from the machine's own domain. Otherwise returns <c>null</c>.
        /// </summary>
        public static string GetCompanyDomain(string machineArg = null)
        {
            // ---- 1. Work out the local machine domain ---------------------------
            string machineDomain = string.IsNullOrEmpty(machineArg) ?
                                    Environment.MachineName :
                                    machineArg;
            // ---- 2. Fetch & sanity‑check the user's domain ----------------------
            string userDomain = Environment.UserDomainName;   // e.g. "acme.local", "megacorp.com"
            bool shouldReturnDomain = false;

            if (!string.IsNullOrEmpty(userDomain))
            {
                // trim whitespace & lower‑case for reliable comparison
                userDomain = userDomain.Trim().ToLowerInvariant();

                // Handle UPN style “alice@example.com” (some providers hand this back)
                int atIndex = userDomain.IndexOf('@');
                // Only the text after the first '@' is kept; with no '@' the whole trimmed value
                // is used.
                if (atIndex >= 0)
                    userDomain = userDomain.Substring(atIndex + 1);

                if (userDomain.Length == 0)                // “foo@” → blank after split
                    userDomain = null;
                else if (String.IsNullOrEmpty(machineDomain))
                {
                    shouldReturnDomain = true;
                }
                else
                {
                    // Eq is the shared library's comparison; userDomain has been lower-cased but
                    // machineDomain has not.
                    shouldReturnDomain = !userDomain.Eq(machineDomain);
                }
            }

            // ---- 3. Return only when there’s an outside domain ------------------
            return shouldReturnDomain ? userDomain : null;
        }
    }
}
