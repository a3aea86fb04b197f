/*
 * Plain data types with no behaviour describe monitors, the media library, scenes, per-screen
 * panel layouts, effects, timing, and runtime and diagnostic reports. ProjectState is the root: it
 * holds the MediaItem library, the SceneCue list and the OutputLayoutState list. Scenes, zones and
 * layers point at media by id strings such as mediaId and zoneMediaIds, not by object reference,
 * and layouts and joins name monitors by screenId strings. Field initializers set the values a new
 * instance starts with. Nullable fields such as cycleSec, endSec, step durationMs and every
 * ZoneTransformState member keep "not set" apart from zero.
 */
namespace ScreenConsole {
using System.Collections.Generic;

internal sealed class ScreenDescriptor {
    public string id;
    public string name;
    public int index;
    public int x;
    public int y;
    public int width;
    public int height;
    public bool primary;
    public int workingWidth;
    public int workingHeight;
    /// <summary>
    /// Starts at 60 when nothing else is assigned.
    /// </summary>
    public int refreshRate = 60;
}

internal sealed class EffectSetting {
    public string id = "";
    public bool enabled = true;
    public int amount = 100;
    public string color;
    public string text;
    public string blendMode;
    /// <summary>
    /// Null leaves the cycle length unspecified rather than zero.
    /// </summary>
    public double? cycleSec;
    /// <summary>
    /// Nullable, so an unset value is distinguishable from false.
    /// </summary>
    public bool? animated;
}

internal sealed class WidgetData {
    public string type = "";
    public string title = "";
    public string primaryText = "";
    public string secondaryText = "";
    public string city = "上海";
    public string temperature = "24°C";
    public string condition = "晴";
    /// <summary>
    /// 300 seconds is five minutes.
    /// </summary>
    public int durationSeconds = 300;
    public bool running = true;
    public string startedAt = "";
    /// <summary>
    /// A comma-separated list of entries.
    /// </summary>
    public string candidates = "一等奖,二等奖,三等奖";
    /// <summary>
    /// Rows are separated by "\n" and cells by commas; the default is a header row followed by two
    /// data rows.
    /// </summary>
    public string tableData = "姓名,数值\n示例A,100\n示例B,80";
}

internal sealed class MediaItem {
    public string id;
    public string name;
    public string kind;
    public string path;
    public string url;
    public bool fitUserSet;
    public string text = "";
    public string color = "#ffffff";
    public string fit = "contain";
    /// <summary>
    /// The adjustment levels from brightness through opacity, and volume, all start at 100, and the
    /// scale fields start at 1.
    /// </summary>
    public int brightness = 100;
    public int contrast = 100;
    public int saturation = 100;
    public int redGain = 100;
    public int greenGain = 100;
    public int blueGain = 100;
    public int opacity = 100;
    public bool loop;
    public bool muted;
    public int volume = 100;
    public string background = "#000000";
    /// <summary>
    /// Milliseconds, while the playback offset below is in seconds.
    /// </summary>
    public int durationMs;
    public int width;
    public int height;
    public int rotation;
    public double offsetX;
    public double offsetY;
    public double scale = 1;
    public double scaleX = 1;
    public double scaleY = 1;
    public double cropLeft;
    public double cropRight;
    public double cropTop;
    public double cropBottom;
    public WidgetData widgetData;
    public string widgetKind = "";
    /// <summary>
    /// Starts as an empty dictionary, so a new item never has a null config; widgetData and
    /// sourceConfig start null.
    /// </summary>
    public Dictionary<string, object> widgetConfig = new Dictionary<string, object>();
    public SourceConfiguration sourceConfig;
    /// <summary>
    /// A long timestamp paired with a seconds offset; PanelChaseSettings keeps its offset in
    /// milliseconds instead.
    /// </summary>
    public long playbackStartedAt;
    public double playbackOffsetSec;
    public bool playbackPaused;

    public string widgetType = "";

    public List<EffectSetting> effects = new List<EffectSetting>();
}

internal sealed class SourceConfiguration {
    public string sourceId = "";
    public string deviceName = "";
    public int fps = 30;
    public int width;
    public int height;
    public long startedAt;
    public string url = "";
    /// <summary>
    /// Seconds per slide, starting at 3, with looping on.
    /// </summary>
    public double intervalSec = 3;
    public bool loop = true;
    public List<SourceSlide> slides = new List<SourceSlide>();
}

internal sealed class SourceSlide {
    public string name = "";
    public string path = "";
    public string url = "";
}

internal sealed class SceneFollow {
    public string targetSceneId = "";
    /// <summary>
    /// 5000 ms is five seconds; transitionMs is in milliseconds too.
    /// </summary>
    public int delayMs = 5000;
    public string transition = "fade";
    public int transitionMs = 800;
}

internal sealed class SceneCue {
    public string id = "";
    public string name = "";
    public string mediaId = "";
    public string shortcutKey = "";
    /// <summary>
    /// Follow, outputLayouts and panelJoin start null, unlike the lists on ProjectState, so a new
    /// scene carries no layouts or join of its own.
    /// </summary>
    public SceneFollow follow;
    public List<OutputLayoutState> outputLayouts;
    public PanelJoinState panelJoin;
    public string lightingLinkId = "";
}

internal sealed class TransitionSettings {
    public string kind = "fade";
    public int durationMs = 600;
}

internal sealed class ProjectSettings {
    public bool startOutputsOnLaunch;
    public LayoutSettings layout = new LayoutSettings();
    public bool topMost = true;
    /// <summary>
    /// Nullable, so "never set" stays distinct from unlocked.
    /// </summary>
    public bool? panelsLocked;
    public string projectName = "未命名工程";
}

internal sealed class PanelPositionEdit {
    public string screenId = "";
    /// <summary>
    /// Starts at -1, a value no list index takes.
    /// </summary>
    public int zoneIndex = -1;
    public ZonePositionState position;
}

internal sealed class LayoutSettings {
    public int leftWidth;
    public int rightWidth;
    public int topHeight;
    public int rightTopHeight;
}

internal sealed class OutputLayoutState {
    public string screenId = "";
    /// <summary>
    /// A new layout is one column by one row, with empty ratio and zone lists.
    /// </summary>
    public string template = "single";
    public int columns = 1;
    public int rows = 1;
    public List<double> columnRatios = new List<double>();
    public List<double> rowRatios = new List<double>();
    public int outputWidth;
    public int outputHeight;
    public List<string> zoneMediaIds = new List<string>();
    public List<ZoneTransformState> zoneTransforms = new List<ZoneTransformState>();
    /// <summary>
    /// A list of layer lists, one inner list per entry.
    /// </summary>
    public List<List<ZoneLayerState>> zoneLayers = new List<List<ZoneLayerState>>();
    public List<ZonePositionState> zonePositions = new List<ZonePositionState>();
    /// <summary>
    /// Zone positions referenced by int index, as in mergedZoneIndices and disabledZoneIndices.
    /// </summary>
    public List<int> mergedZoneIndices = new List<int>();
    public List<int> disabledZoneIndices = new List<int>();
    public PanelChaseSettings panelChase;
}

internal sealed class PanelChaseSettings {
    public bool enabled;
    public int gapMs;
    public long playbackStartedAt;
    public long playbackOffsetMs;
    public string mode = "light";
    public string rhythm = "fixed";
    public string direction = "forward";
    /// <summary>
    /// Milliseconds; 500 ms until set.
    /// </summary>
    public int stepMs = 500;
    public string transition = "cut";
    public int transitionMs = 240;
    public List<PanelChaseStep> steps = new List<PanelChaseStep>();
}

internal sealed class PanelChaseStep {
    public List<int> zones = new List<int>();
    /// <summary>
    /// Null leaves the step without a duration of its own.
    /// </summary>
    public int? durationMs = null;
}

internal sealed class ZonePositionState {
    public double x;
    public double y;
}

internal sealed class PanelJoinState {
    public List<PanelJoinMember> members = new List<PanelJoinMember>();
}

internal sealed class PanelJoinMember {
    public string screenId = "";
    public int zoneIndex = -1;
    public PanelJoinSlice slice;
}

internal sealed class PanelJoinSlice {
    public double left;
    public double top;
    public double width;
    public double height;
}

internal sealed class ZoneLayerState {
    public string id = "";
    public string mediaId = "";
    public double startSec;
    /// <summary>
    /// Null means no end time is set; startSec starts at 0.
    /// </summary>
    public double? endSec;
    public string syncGroup = "";

    public long playbackStartedAt;
    public double playbackOffsetSec;
    public bool playbackPaused;
    public ZoneTransformState transform = new ZoneTransformState();
}

internal sealed class ZoneTransformState {
    public string fit;
    public double? scale;
    public double? offsetX;
    public double? offsetY;
    public int? rotation;
    public double? scaleX;
    public double? scaleY;
    public double? cropLeft;
    public double? cropRight;
    public double? cropTop;
    public double? cropBottom;
}

internal sealed class ProjectState {
    /// <summary>
    /// Starts at 3 for a new project.
    /// </summary>
    public int version = 3;
    public List<MediaItem> library = new List<MediaItem>();
    public List<SceneCue> scenes = new List<SceneCue>();
    public string currentSceneId;
    public string previewMediaId;
    public string programMediaId;
    public List<string> selectedScreens = new List<string>();
    public List<OutputLayoutState> outputLayouts = new List<OutputLayoutState>();
    public TransitionSettings transition = new TransitionSettings();
    public ProjectSettings settings = new ProjectSettings();
    public PanelJoinState panelJoin;
}

internal sealed class RuntimeStatus {
    public string version;
    public int port;
    public bool ready;
    public bool blackout;
    public bool outputPaused;
    public string currentSceneId;
    public string currentMediaId;
    public List<ScreenDescriptor> screens = new List<ScreenDescriptor>();
    public List<string> outputs = new List<string>();
    public int libraryCount;
    public int sceneCount;
    public string updatedAt;
}

internal sealed class DiagnosticsReport {
    public bool ok;
    public string version;
    public string timestamp;
    public string baseDirectory;
    public string webView2Version;
    public int screenCount;
    public List<string> checks = new List<string>();
    public List<string> errors = new List<string>();
}
}
