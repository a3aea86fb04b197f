/*
 * Reads, repairs and writes the project state as JSON, and keeps every saved value inside the
 * ranges the rest of the program expects. LoadState and SaveState both pass the state through
 * Normalize, so a project is repaired on the way in and again on the way out. Normalize first
 * collects the known media ids. It then rebuilds each screen layout with NormalizeOutputLayouts,
 * which drops zone media and layers that point at unknown ids. Only after that does it check panel
 * joins against the repaired layouts, because a join member is valid only if its zone index fits
 * the final zone count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ScreenConsole
{
    /// <summary>
    /// Holds no state between calls; every serialize or deserialize builds a new serializer from
    /// CreateSerializer, so all callers get the same length and depth limits.
    /// </summary>
    internal static class JsonUtil
    {
        internal static string Serialize(object value)
        {
            return CreateSerializer().Serialize(value);
        }

        internal static T Deserialize<T>(string json)
        {
            return CreateSerializer().Deserialize<T>(json);
        }

        /// <summary>
        /// Returns the untyped graph JavaScriptSerializer builds, with dictionaries for objects and
        /// arrays for lists, for JSON that does not map onto a known class.
        /// </summary>
        internal static object DeserializeObject(string json)
        {
            return CreateSerializer().DeserializeObject(json);
        }

        /// <summary>
        /// Never throws for a bad file: any read, parse or repair failure ends in a fresh project,
        /// and the damaged file is first copied aside.
        /// </summary>
        internal static ProjectState LoadState()
        {
            AppPaths.EnsureDataDirectories();
            // A missing file is the normal first-run case, so it returns a fresh state without
            // making any backup.
            if (!File.Exists(AppPaths.StatePath)) return NewState();
            try
            {
                var json = File.ReadAllText(AppPaths.StatePath, Encoding.UTF8);
                var state = Deserialize<ProjectState>(json);
                return Normalize(state);
            }
            catch
            {
                // The timestamp suffix keeps each damaged copy apart, so a later failure never
                // overwrites an earlier backup.
                var backup = AppPaths.StatePath + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // A failed copy is ignored on purpose, so the caller still receives a usable fresh
                // state.
                try { File.Copy(AppPaths.StatePath, backup, true); } catch { }
                return NewState();
            }
        }

        /// <summary>
        /// Writes to a temporary file first, so the real state file is only touched once the full
        /// JSON has been written.
        /// </summary>
        internal static void SaveState(ProjectState state)
        {
            AppPaths.EnsureDataDirectories();
            // Normalize repairs the same object it is given when that object is not null, so the
            // caller's in-memory state is changed too.
            state = Normalize(state);
            var json = Serialize(state);
            var tempFile = AppPaths.StatePath + ".tmp";
            // UTF8Encoding(false) writes no byte-order mark; LoadState reads with Encoding.UTF8,
            // which would also accept one.
            File.WriteAllText(tempFile, json, new UTF8Encoding(false));
            if (File.Exists(AppPaths.StatePath))
            {
                var backupFile = AppPaths.StatePath + ".bak";
                try
                {
                    // File.Replace moves the temporary file into place and keeps the previous
                    // state as the .bak file; the final true lets the replace go ahead even when
                    // file metadata cannot be merged.
                    File.Replace(tempFile, AppPaths.StatePath, backupFile, true);
                }
                catch
                {
                    // If the replace fails, the new file is copied over the old one instead, and
                    // no .bak is made on this path.
                    File.Copy(tempFile, AppPaths.StatePath, true);
                    File.Delete(tempFile);
                }
            }
            else
            {
                File.Copy(tempFile, AppPaths.StatePath, true);
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Returns the same instance it was given, or a new one when given null. Each step may rely
        /// on the collections filled in before it.
        /// </summary>
        internal static ProjectState Normalize(ProjectState state)
        {
            if (state == null) state = NewState();
            if (state.library == null) state.library = new List<MediaItem>();
            if (state.scenes == null) state.scenes = new List<SceneCue>();
            if (state.selectedScreens == null) state.selectedScreens = new List<string>();
            if (state.outputLayouts == null) state.outputLayouts = new List<OutputLayoutState>();
            if (state.transition == null) state.transition = new TransitionSettings();
            if (state.settings == null) state.settings = new ProjectSettings();
            if (state.settings.layout == null) state.settings.layout = new LayoutSettings();

            // Ids are compared without regard to case. Layouts and layers later drop any media id
            // that is not in this set, so the set must be complete before NormalizeOutputLayouts
            // runs.
            var mediaIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in state.library)
            {
                if (item == null) continue;
                if (!string.IsNullOrWhiteSpace(item.id)) mediaIds.Add(item.id);
                if (item.effects == null) item.effects = new List<EffectSetting>();
                if (item.widgetConfig == null) item.widgetConfig = new Dictionary<string, object>();
                // Only widget items get a WidgetData. Its type is seeded from widgetType, which
                // may still be empty at this point.
                if (string.Equals(item.kind, "widget", StringComparison.OrdinalIgnoreCase) && item.widgetData == null)
                {
                    item.widgetData = new WidgetData();
                    item.widgetData.type = item.widgetType ?? "";
                }
                // widgetKind and widgetType fill each other in. For example, widgetType "clock"
                // with an empty widgetKind gives both "clock". If both are empty, both become
                // empty strings.
                if (string.IsNullOrWhiteSpace(item.widgetKind)) item.widgetKind = item.widgetType ?? "";
                if (string.IsNullOrWhiteSpace(item.widgetType)) item.widgetType = item.widgetKind ?? "";
                if (string.Equals(item.kind, "image", StringComparison.OrdinalIgnoreCase) || string.Equals(item.kind, "video", StringComparison.OrdinalIgnoreCase))
                {
                    // Unless the user has set the fit, images and videos are reset to "contain" on
                    // every normalize, so a stored fit without fitUserSet never survives a load.
                    if (!item.fitUserSet) item.fit = "contain";
                }
                // Each colour and level setting is clamped to 0..200.
                item.brightness = Math.Max(0, Math.Min(200, item.brightness));
                item.contrast = Math.Max(0, Math.Min(200, item.contrast));
                item.saturation = Math.Max(0, Math.Min(200, item.saturation));
                item.redGain = Math.Max(0, Math.Min(200, item.redGain));
                item.greenGain = Math.Max(0, Math.Min(200, item.greenGain));
                item.blueGain = Math.Max(0, Math.Min(200, item.blueGain));
                // Scale factors are kept within 0.1..4 and offsets within -200..200, the same
                // bounds applied to zone and layer transforms further down.
                if (item.scale < 0.1) item.scale = 0.1;
                if (item.scale > 4) item.scale = 4;
                if (item.scaleX < 0.1) item.scaleX = 0.1;
                if (item.scaleX > 4) item.scaleX = 4;
                if (item.scaleY < 0.1) item.scaleY = 0.1;
                if (item.scaleY > 4) item.scaleY = 4;
                if (item.offsetX < -200) item.offsetX = -200;
                if (item.offsetX > 200) item.offsetX = 200;
                if (item.offsetY < -200) item.offsetY = -200;
                if (item.offsetY > 200) item.offsetY = 200;
                item.cropLeft = Math.Max(0, Math.Min(90, item.cropLeft));
                item.cropRight = Math.Max(0, Math.Min(90, item.cropRight));
                item.cropTop = Math.Max(0, Math.Min(90, item.cropTop));
                item.cropBottom = Math.Max(0, Math.Min(90, item.cropBottom));
                // Each crop edge is first capped at 90, then a pair may not add up to more than
                // 95, and only the second edge gives way. For example, left 60 and right 50 make
                // 110, so right becomes 35.
                if (item.cropLeft + item.cropRight > 95) item.cropRight = Math.Max(0, 95 - item.cropLeft);
                if (item.cropTop + item.cropBottom > 95) item.cropBottom = Math.Max(0, 95 - item.cropTop);
            }

            // A blank project name is replaced with the fixed default name written here.
            if (string.IsNullOrWhiteSpace(state.settings.projectName)) state.settings.projectName = "未命名工程";
            if (state.transition.durationMs < 0) state.transition.durationMs = 0;
            if (state.transition.durationMs > 10000) state.transition.durationMs = 10000;
            if (string.IsNullOrWhiteSpace(state.transition.kind)) state.transition.kind = "fade";
            // Layouts are repaired before the panel join, because NormalizePanelJoin checks member
            // zone indices against the final zone lists.
            state.outputLayouts = NormalizeOutputLayouts(state.outputLayouts, mediaIds);
            state.panelJoin = NormalizePanelJoin(state.panelJoin, state.outputLayouts);
            // Shortcuts are unique across all scenes; when two scenes ask for the same key, the
            // first one in list order keeps it.
            var usedShortcuts = new HashSet<string>(StringComparer.Ordinal);
            // All scene ids are collected before the loop, so a follow-up may point to a scene
            // that comes later in the list.
            var sceneIds = new HashSet<string>(state.scenes.Where(scene => scene != null).Select(scene => scene.id), StringComparer.Ordinal);
            foreach (var scene in state.scenes)
            {
                if (scene == null) continue;
                var shortcut = (scene.shortcutKey ?? "").Trim().ToUpperInvariant();
                // The key is trimmed and upper-cased, then it must be one character from this set
                // and not yet taken. For example, scenes with "a" and " A " give "A" to the first
                // and "" to the second.
                scene.shortcutKey = shortcut.Length == 1 && "1234567890ACDEGHIJKLMNOPQRSTUVWXYZ".Contains(shortcut)
                    && usedShortcuts.Add(shortcut) ? shortcut : "";
                if (scene.follow != null)
                {
                    // A follow-up is dropped when its target is blank, is the scene itself, or
                    // names no existing scene.
                    if (string.IsNullOrWhiteSpace(scene.follow.targetSceneId)
                        || scene.follow.targetSceneId == scene.id || !sceneIds.Contains(scene.follow.targetSceneId))
                    {
                        scene.follow = null;
                    }
                    else
                    {
                        // The delay is kept between 100 ms and 24 hours (86,400,000 ms). Any
                        // transition other than "fade" becomes "cut".
                        scene.follow.delayMs = Math.Max(100, Math.Min(24 * 60 * 60000, scene.follow.delayMs));
                        scene.follow.transition = scene.follow.transition == "fade" ? "fade" : "cut";
                        scene.follow.transitionMs = Math.Max(100, Math.Min(10000, scene.follow.transitionMs));
                    }
                }
                // A scene without its own layouts keeps null here, and the next line then sets its
                // panel join to null as well.
                if (scene.outputLayouts != null) scene.outputLayouts = NormalizeOutputLayouts(scene.outputLayouts, mediaIds);
                scene.panelJoin = NormalizePanelJoin(scene.panelJoin, scene.outputLayouts);
            }
            // Every normalized state is stamped as version 3, whatever version it was loaded with.
            state.version = 3;
            return state;
        }

        /// <summary>
        /// Builds a new list with one entry per distinct screen. Each surviving layout object is
        /// repaired in place, and its zone, layer, position, ratio and index lists are all sized to
        /// the zone count its template gives.
        /// </summary>
        private static List<OutputLayoutState> NormalizeOutputLayouts(List<OutputLayoutState> layouts, HashSet<string> mediaIds)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var normalized = new List<OutputLayoutState>();
            foreach (var layout in layouts)
            {
                if (layout == null || string.IsNullOrWhiteSpace(layout.screenId)) continue;
                layout.screenId = layout.screenId.Trim();
                // Screen ids are compared after trimming and without regard to case, so the first
                // layout for a screen wins and later duplicates are dropped.
                if (!seen.Add(layout.screenId)) continue;
                // An out-of-range output size resets both width and height to 0, even if only one
                // of them was bad.
                if (layout.outputWidth < 1 || layout.outputWidth > 16384
                    || layout.outputHeight < 1 || layout.outputHeight > 16384)
                {
                    layout.outputWidth = 0;
                    layout.outputHeight = 0;
                }
                int zoneCount;
                // Fixed templates force their own grid size. Any unknown or null template falls
                // back to a single 1x1 zone.
                switch (layout.template ?? "")
                {
                    case "columns-2": layout.columns = 2; layout.rows = 1; zoneCount = 2; break;
                    case "columns-3": layout.columns = 3; layout.rows = 1; zoneCount = 3; break;
                    case "grid-4": layout.columns = 2; layout.rows = 2; zoneCount = 4; break;
                    case "columns-5": layout.columns = 5; layout.rows = 1; zoneCount = 5; break;
                    case "custom":
                        layout.columns = Math.Max(1, Math.Min(8, layout.columns));
                        layout.rows = Math.Max(1, Math.Min(8, layout.rows));
                        // A custom grid is limited to 8x8 per side and to 36 zones in total. For
                        // example, 8 columns by 8 rows gives 64, so rows becomes 36/8 = 4 and the
                        // layout has 32 zones.
                        if (layout.columns * layout.rows > 36) layout.rows = Math.Max(1, 36 / layout.columns);
                        zoneCount = layout.columns * layout.rows;
                        break;
                    default: layout.template = "single"; layout.columns = 1; layout.rows = 1; zoneCount = 1; break;
                }
                if (layout.zoneMediaIds == null) layout.zoneMediaIds = new List<string>();
                var zones = new List<string>();
                for (var i = 0; i < zoneCount; i++)
                {
                    // Missing entries, and ids not found in the media library, become null, so the
                    // list always holds exactly zoneCount entries.
                    var mediaId = i < layout.zoneMediaIds.Count ? layout.zoneMediaIds[i] : null;
                    zones.Add(!string.IsNullOrWhiteSpace(mediaId) && mediaIds.Contains(mediaId) ? mediaId : null);
                }
                layout.zoneMediaIds = zones;
                if (layout.zoneTransforms == null) layout.zoneTransforms = new List<ZoneTransformState>();
                var transforms = new List<ZoneTransformState>();
                for (var i = 0; i < zoneCount; i++)
                {
                    // Transform values left null stay null; only values that are present get
                    // clamped.
                    var transform = i < layout.zoneTransforms.Count && layout.zoneTransforms[i] != null ? layout.zoneTransforms[i] : new ZoneTransformState();
                    if (transform.scale.HasValue) transform.scale = Math.Max(0.1, Math.Min(4, transform.scale.Value));
                    if (transform.offsetX.HasValue) transform.offsetX = Math.Max(-200, Math.Min(200, transform.offsetX.Value));
                    if (transform.offsetY.HasValue) transform.offsetY = Math.Max(-200, Math.Min(200, transform.offsetY.Value));
                    if (transform.rotation.HasValue) transform.rotation = Math.Max(-180, Math.Min(180, transform.rotation.Value));
                    if (transform.scaleX.HasValue) transform.scaleX = Math.Max(0.1, Math.Min(4, transform.scaleX.Value));
                    if (transform.scaleY.HasValue) transform.scaleY = Math.Max(0.1, Math.Min(4, transform.scaleY.Value));
                    if (transform.cropLeft.HasValue) transform.cropLeft = Math.Max(0, Math.Min(90, transform.cropLeft.Value));
                    if (transform.cropRight.HasValue) transform.cropRight = Math.Max(0, Math.Min(90, transform.cropRight.Value));
                    if (transform.cropTop.HasValue) transform.cropTop = Math.Max(0, Math.Min(90, transform.cropTop.Value));
                    if (transform.cropBottom.HasValue) transform.cropBottom = Math.Max(0, Math.Min(90, transform.cropBottom.Value));
                    // Unlike the media item crop above, this scales both edges down in proportion;
                    // see NormalizeCropPair.
                    NormalizeCropPair(ref transform.cropLeft, ref transform.cropRight);
                    NormalizeCropPair(ref transform.cropTop, ref transform.cropBottom);
                    transforms.Add(transform);
                }
                layout.zoneTransforms = transforms;
                if (layout.zoneLayers == null) layout.zoneLayers = new List<List<ZoneLayerState>>();
                var zoneLayers = new List<List<ZoneLayerState>>();
                for (var zone = 0; zone < zoneCount; zone++)
                {
                    // A missing or null layer list for a zone becomes an empty list.
                    var source = zone < layout.zoneLayers.Count && layout.zoneLayers[zone] != null
                        ? layout.zoneLayers[zone] : new List<ZoneLayerState>();
                    var normalizedLayers = new List<ZoneLayerState>();
                    var layerSerial = 0;
                    foreach (var layer in source)
                    {
                        // Layers with no media id, or with an id not in the library, are dropped
                        // before they can take a serial number.
                        if (layer == null || string.IsNullOrWhiteSpace(layer.mediaId) || !mediaIds.Contains(layer.mediaId)) continue;
                        layer.mediaId = layer.mediaId.Trim();
                        // The serial counts only the layers kept so far, so a generated id such as
                        // "layer-2-1" means the second kept layer of zone 2.
                        if (string.IsNullOrWhiteSpace(layer.id)) layer.id = "layer-" + zone + "-" + layerSerial;
                        layer.transform = layer.transform ?? new ZoneTransformState();
                        if (layer.transform.scale.HasValue) layer.transform.scale = Math.Max(0.1, Math.Min(4, layer.transform.scale.Value));
                        if (layer.transform.offsetX.HasValue) layer.transform.offsetX = Math.Max(-200, Math.Min(200, layer.transform.offsetX.Value));
                        if (layer.transform.offsetY.HasValue) layer.transform.offsetY = Math.Max(-200, Math.Min(200, layer.transform.offsetY.Value));
                        if (layer.transform.rotation.HasValue) layer.transform.rotation = Math.Max(-180, Math.Min(180, layer.transform.rotation.Value));
                        if (layer.transform.scaleX.HasValue) layer.transform.scaleX = Math.Max(0.1, Math.Min(4, layer.transform.scaleX.Value));
                        if (layer.transform.scaleY.HasValue) layer.transform.scaleY = Math.Max(0.1, Math.Min(4, layer.transform.scaleY.Value));
                        if (layer.transform.cropLeft.HasValue) layer.transform.cropLeft = Math.Max(0, Math.Min(90, layer.transform.cropLeft.Value));
                        if (layer.transform.cropRight.HasValue) layer.transform.cropRight = Math.Max(0, Math.Min(90, layer.transform.cropRight.Value));
                        if (layer.transform.cropTop.HasValue) layer.transform.cropTop = Math.Max(0, Math.Min(90, layer.transform.cropTop.Value));
                        if (layer.transform.cropBottom.HasValue) layer.transform.cropBottom = Math.Max(0, Math.Min(90, layer.transform.cropBottom.Value));
                        NormalizeCropPair(ref layer.transform.cropLeft, ref layer.transform.cropRight);
                        NormalizeCropPair(ref layer.transform.cropTop, ref layer.transform.cropBottom);
                        // A start time that is NaN or infinite becomes 0, and a negative start is
                        // raised to 0.
                        if (double.IsNaN(layer.startSec) || double.IsInfinity(layer.startSec)) layer.startSec = 0;
                        layer.startSec = Math.Max(0, layer.startSec);
                        if (layer.endSec.HasValue)
                        {
                            var end = layer.endSec.Value;
                            // An end time is kept only if it is a finite number greater than the
                            // start; anything else clears it.
                            if (double.IsNaN(end) || double.IsInfinity(end) || end <= layer.startSec) layer.endSec = null;
                            else layer.endSec = Math.Max(0, end);
                        }
                        if (layer.playbackStartedAt < 0) layer.playbackStartedAt = 0;
                        if (double.IsNaN(layer.playbackOffsetSec) || double.IsInfinity(layer.playbackOffsetSec))
                            layer.playbackOffsetSec = layer.startSec;
                        // The playback offset is never below the start. If the offset is NaN or
                        // infinite, it first falls back to the start.
                        layer.playbackOffsetSec = Math.Max(layer.startSec, layer.playbackOffsetSec);
                        layer.syncGroup = layer.syncGroup ?? "";
                        normalizedLayers.Add(layer);
                        layerSerial++;
                    }
                    // Keeps older data working: a zone with no layers but a valid zone media id
                    // gets one layer built from that id and the zone's transform.
                    if (normalizedLayers.Count == 0 && !string.IsNullOrWhiteSpace(layout.zoneMediaIds[zone]))
                        normalizedLayers.Add(new ZoneLayerState {
                            id = "layer-" + zone + "-0", mediaId = layout.zoneMediaIds[zone],
                            transform = layout.zoneTransforms[zone] ?? new ZoneTransformState(), playbackOffsetSec = 0
                        });
                    zoneLayers.Add(normalizedLayers);
                    // The last layer counts as the visible one. zoneMediaIds and zoneTransforms
                    // are rewritten from it, so they always mirror the top layer, or hold null and
                    // an empty transform when the zone has no layers.
                    var visibleLayer = normalizedLayers.Count > 0 ? normalizedLayers[normalizedLayers.Count - 1] : null;
                    layout.zoneMediaIds[zone] = visibleLayer != null ? visibleLayer.mediaId : null;
                    layout.zoneTransforms[zone] = visibleLayer != null && visibleLayer.transform != null
                        ? visibleLayer.transform : new ZoneTransformState();
                }
                layout.zoneLayers = zoneLayers;
                if (layout.zonePositions == null) layout.zonePositions = new List<ZonePositionState>();
                var positions = new List<ZonePositionState>();
                for (var i = 0; i < zoneCount; i++)
                {
                    // Positions that are NaN or infinite are set to 0, then every position is
                    // clamped to -200..200.
                    var position = i < layout.zonePositions.Count && layout.zonePositions[i] != null ? layout.zonePositions[i] : new ZonePositionState();
                    if (double.IsNaN(position.x) || double.IsInfinity(position.x)) position.x = 0;
                    if (double.IsNaN(position.y) || double.IsInfinity(position.y)) position.y = 0;
                    position.x = Math.Max(-200, Math.Min(200, position.x));
                    position.y = Math.Max(-200, Math.Min(200, position.y));
                    positions.Add(position);
                }
                layout.zonePositions = positions;
                var columns = layout.columns; var rows = layout.rows;
                // The ratios are computed from the final grid size, so a custom grid that was cut
                // down from 64 zones to 32 also gets ratio lists that match.
                layout.columnRatios = NormalizeRatios(layout.columnRatios, columns);
                layout.rowRatios = NormalizeRatios(layout.rowRatios, rows);
                if (layout.mergedZoneIndices == null) layout.mergedZoneIndices = new List<int>();
                var mergedIndices = new List<int>();
                // Merged indices must be in range and distinct. A merge of fewer than two zones
                // means nothing, so the list is cleared in that case.
                foreach (var index in layout.mergedZoneIndices)
                    if (index >= 0 && index < zoneCount && !mergedIndices.Contains(index)) mergedIndices.Add(index);
                mergedIndices.Sort();
                if (mergedIndices.Count < 2) mergedIndices.Clear();
                layout.mergedZoneIndices = mergedIndices;
                // Disabled indices are filtered to the valid range, made distinct and sorted, but
                // unlike merged zones a single entry is kept.
                layout.disabledZoneIndices = (layout.disabledZoneIndices ?? new List<int>()).Where(index => index >= 0 && index < zoneCount).Distinct().OrderBy(index => index).ToList();
                // The chase is checked against this layout's zone count, so a layout with a single
                // zone loses its chase.
                layout.panelChase = NormalizePanelChase(layout.panelChase, zoneCount);
                normalized.Add(layout);
            }
            return normalized;
        }

        /// <summary>
        /// Returns null when there is no chase or fewer than two zones. Otherwise it repairs the
        /// given object in place: unknown modes, directions and transitions fall back to "light",
        /// "forward" and "cut", and any rhythm other than "music" becomes "fixed".
        /// </summary>
        internal static PanelChaseSettings NormalizePanelChase(PanelChaseSettings chase, int zoneCount)
        {
            if (chase == null || zoneCount < 2) return null;
            switch (chase.mode ?? "")
            {
                case "dark": case "build-light": case "build-dark": case "alternate": case "edges": break;
                default: chase.mode = "light"; break;
            }
            chase.rhythm = chase.rhythm == "music" ? "music" : "fixed";
            switch (chase.direction ?? "") { case "reverse": case "pingpong": case "reverse-pingpong": break; default: chase.direction = "forward"; break; }
            chase.stepMs = Math.Max(100, Math.Min(60000, chase.stepMs));
            chase.gapMs = Math.Max(0, Math.Min(60000, chase.gapMs));
            switch (chase.transition ?? "") { case "fade": case "slide": case "scale": case "mosaic": break; default: chase.transition = "cut"; break; }
            chase.transitionMs = Math.Max(50, Math.Min(3000, chase.transitionMs));
            // Both playback timestamps are clamped between 0 and the fixed upper bound written
            // here.
            chase.playbackStartedAt = Math.Max(0, Math.Min(9007199254740991L, chase.playbackStartedAt));
            chase.playbackOffsetMs = Math.Max(0, Math.Min(9007199254740991L, chase.playbackOffsetMs));
            // Steps are rebuilt as new objects. Zone indices are filtered to the valid range and
            // made distinct, but keep their order. A step left with no zones is removed.
            chase.steps = (chase.steps ?? new List<PanelChaseStep>()).Where(step => step != null && step.zones != null).Select(step =>
            {
                var normalized = new PanelChaseStep();
                normalized.zones = step.zones.Where(zone => zone >= 0 && zone < zoneCount).Distinct().ToList();
                // A step's own duration is optional: null stays null, and a value is clamped to
                // 100..60000 ms.
                normalized.durationMs = step.durationMs.HasValue ? Math.Max(100, Math.Min(60000, step.durationMs.Value)) : (int?)null;
                return normalized;
            }).Where(step => step.zones.Count > 0).ToList();
            return chase;
        }

        /// <summary>
        /// Scales both edges down in proportion when they add up to more than 95, treating a
        /// missing edge as 0 and leaving it null. For example, left 60 and right 50 make 110, so
        /// the scale is 95/110, giving about 51.8 and 43.2.
        /// </summary>
        private static void NormalizeCropPair(ref double? first, ref double? second)
        {
            var firstValue = first.HasValue ? first.Value : 0;
            var secondValue = second.HasValue ? second.Value : 0;
            var total = firstValue + secondValue;
            if (total <= 95) return;
            var scale = 95 / total;
            if (first.HasValue) first = firstValue * scale;
            if (second.HasValue) second = secondValue * scale;
        }

        /// <summary>
        /// Returns null unless at least two valid, distinct members remain. Each member's screen id
        /// is rewritten to the casing of its matching layout.
        /// </summary>
        private static PanelJoinState NormalizePanelJoin(PanelJoinState panelJoin, List<OutputLayoutState> layouts)
        {
            if (layouts == null || panelJoin == null || panelJoin.members == null || panelJoin.members.Count < 2)
                return null;
            var members = new List<PanelJoinMember>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var member in panelJoin.members)
            {
                // A member matches a layout by screen id without regard to case, and its zone
                // index must fit that layout's zone list.
                var layout = member == null ? null : layouts.Find(candidate => string.Equals(candidate.screenId, member.screenId, StringComparison.OrdinalIgnoreCase));
                if (layout == null || member.zoneIndex < 0 || member.zoneIndex >= layout.zoneMediaIds.Count
                    || !NormalizePanelJoinSlice(member.slice))
                {
                    // An invalid member that comes before any valid one discards the whole join.
                    // Invalid members found later are only skipped.
                    if (members.Count == 0) return null;
                    continue;
                }
                // The null character separates screen id from zone index in the key, so one zone
                // cannot be listed twice in the same join.
                var key = layout.screenId + "\0" + member.zoneIndex;
                if (!seen.Add(key)) continue;
                member.screenId = layout.screenId;
                members.Add(member);
            }
            if (members.Count < 2) return null;
            panelJoin.members = members;
            return panelJoin;
        }

        /// <summary>
        /// Checks that the slice lies within the unit square, allowing a tiny overshoot, then trims
        /// that overshoot off the slice in place.
        /// </summary>
        private static bool NormalizePanelJoinSlice(PanelJoinSlice slice)
        {
            const double tolerance = 0.000001;
            // The tests are written as negated comparisons, so NaN values fail them too: any
            // comparison with NaN is false, which makes its negation true and the slice is
            // rejected.
            if (slice == null || !(slice.left >= -tolerance) || !(slice.top >= -tolerance) || !(slice.width > 0) || !(slice.height > 0)
                || !(slice.left + slice.width <= 1.000001) || !(slice.top + slice.height <= 1.000001)) return false;
            slice.left = Math.Max(0, slice.left);
            slice.top = Math.Max(0, slice.top);
            // Removes the small overshoot the tolerance allows. For example, left 0.5 with width
            // 0.5000005 passes the check and width becomes 0.5.
            slice.width = Math.Min(1 - slice.left, slice.width);
            slice.height = Math.Min(1 - slice.top, slice.height);
            return slice.width > 0 && slice.height > 0;
        }

        /// <summary>
        /// Returns count fractions that add up to 1. If the count does not match, or any entry is
        /// zero, negative, NaN or infinite, the result is equal parts; for example, [2, 1, 1] for
        /// three columns gives [0.5, 0.25, 0.25].
        /// </summary>
        private static List<double> NormalizeRatios(List<double> source, int count)
        {
            count = Math.Max(1, count);
            var ratios = new List<double>();
            var valid = source != null && source.Count == count;
            double total = 0;
            if (valid)
            {
                foreach (var number in source)
                {
                    if (double.IsNaN(number) || double.IsInfinity(number) || number <= 0) { valid = false; break; }
                    ratios.Add(number);
                    total += number;
                }
            }
            // An infinite total, from finite entries that add up past the double range, also falls
            // back to equal parts.
            if (!valid || total <= 0 || double.IsInfinity(total))
            {
                ratios.Clear();
                for (var i = 0; i < count; i++) ratios.Add(1d / count);
                return ratios;
            }
            for (var i = 0; i < ratios.Count; i++) ratios[i] = ratios[i] / total;
            return ratios;
        }

        /// <summary>
        /// A fresh state also goes through Normalize, so it has the same defaults as a repaired
        /// one.
        /// </summary>
        private static ProjectState NewState()
        {
            return Normalize(new ProjectState());
        }

        private static JavaScriptSerializer CreateSerializer()
        {
            // Allows JSON up to 2048*1024*32 = 67,108,864 characters and a nesting depth of 128,
            // well above the serializer's own defaults.
            return new JavaScriptSerializer { MaxJsonLength = 2048 * 1024 * 32, RecursionLimit = 128 };
        }
    }

    /// <summary>
    /// Carries a block of audio bytes together with its sample rate, channel count and a long
    /// cursor value.
    /// </summary>
    internal sealed class AudioCaptureResult
    {
        internal byte[] Bytes;
        internal int SampleRate;
        internal int Channels;
        internal long Cursor;
    }
}
