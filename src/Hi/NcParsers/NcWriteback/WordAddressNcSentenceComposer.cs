using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using App.Localization;
using Hi.Geom;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback;

/// <summary>
/// Base for writeback composers that emit one-letter <c>X/Y/Z/I/J/K</c>-family syntax.
/// Implements the full <see cref="INcSentenceComposer"/> pipeline:
/// header, per-sentence motion / coolant / spindle / tilt / tool-length block stitching,
/// and trailer — using small virtual hooks for the parts that vary across brands (coordinate
/// format, boilerplate lines, tool-change / tilt command wording, tool-length command style).
/// </summary>
public abstract class WordAddressNcSentenceComposer : INcSentenceComposer {
    #region State

    private bool _isProgramBeginProcessed;
    private bool _hasMisingPathInfoBeenReported;
    private bool _hasToolChanged;
    private bool _isTiltActive;
    private bool _isToolLengthActive;
    private int _toolId;
    private string? _lastMotionWord;
    private vec3d_t? _lastPosition;
    private bool _areRotaryValuesSeeded;
    private mat4d_t _lastTilt = new mat4d_t();
    private mat4d_t _activeTilt = new mat4d_t();
    private int _toolLengthToolId = int.MinValue;
    private string? _modalPlane = StringTable.CachedString622();
    private string _writtenPlane = StringTable.CachedString622();
    private double _lastFeedrate = double.NaN;
    private readonly double?[] _lastLinear = new double?[3];
    private readonly double?[] _lastRotary = new double?[3];
    private readonly bool[] _isRotaryWritten = new bool[3];
    private readonly List<(bool IsSpindle, string Line, SyntaxPiece? Source)> _held = new();

    private static readonly string[] LinearAxisLetters = {
        StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154() };
    private static readonly string[] ArcCenterLetters = {
        StringTable.CachedText329(), StringTable.CachedText330(), StringTable.CachedText331() };
    private static readonly string[] RotaryAxisLetters = {
        StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157() };

    /// <summary>Creates the composer.</summary>
    protected WordAddressNcSentenceComposer() {
    }

    #endregion

    #region Overridable surface language

    /// <summary>Tag for the target brand, used in conversion-progress messages.</summary>
    public abstract string TargetBrand { get; }

    /// <summary>The boilerplate opening block; receives the source file name.</summary>
    protected abstract IEnumerable<string> HeaderLines(string srcFileName);

    /// <summary>The boilerplate closing block (program end).</summary>
    protected abstract IEnumerable<string> ProgramEndLines();

    /// <summary>Commands that retract from the cutting position ahead of a tool change.</summary>
    protected abstract IEnumerable<string> ToolChangeRetractLines();

    /// <summary>Commands that perform a tool change. The preparation hint (tool id or null) drives pre-selection in tools that benefit from it.</summary>
    protected abstract IEnumerable<string> ToolChangeLines(int toolId, int? preparedToolId);

    /// <summary>Spindle on, at the commanded speed and clockwise/counter-clockwise.</summary>
    protected abstract string SpindleLine(double rpm, bool isCounterClockwise);

    /// <summary>Spindle off.</summary>
    protected abstract string SpindleStopLine { get; }

    /// <summary>Coolant on/off; <paramref name="isMist"/> selects mist coolant instead of flood.</summary>
    protected abstract string CoolantLine(bool isOn, bool isMist);

    /// <summary>
    /// Commands for a tilt-plane rotation, or false when the tilt cannot be expressed by the machine.
    /// Near-identity tilts are not passed here; they are cancelled through <see cref="TiltCancelLines"/>.
    /// </summary>
    protected abstract bool TryComposeTiltLines(mat4d_t tiltWithOffset, out IReadOnlyList<string> lines);

    /// <summary>Commands that apply tool length compensation for the tool; <paramref name="isActive"/> tells whether a compensation is already active.</summary>
    protected abstract IEnumerable<string> ToolLengthLines(int toolId, bool isActive);

    /// <summary>Commands that cancel an active tool length compensation, before a tool change or a program end.</summary>
    protected abstract IEnumerable<string> ToolLengthCancelLines();

    /// <summary>Commands that cancel an active tilt-plane rotation.</summary>
    protected abstract IEnumerable<string> TiltCancelLines();

    /// <summary>Rapid positioning word (e.g. <c>G0</c>).</summary>
    protected abstract string RapidWord { get; }

    /// <summary>Linear feed word (e.g. <c>G1</c>).</summary>
    protected abstract string LinearWord { get; }

    /// <summary>Clockwise arc word (e.g. <c>G2</c>).</summary>
    protected abstract string ClockwiseArcWord { get; }

    /// <summary>Counter-clockwise arc word (e.g. <c>G3</c>).</summary>
    protected abstract string CounterClockwiseArcWord { get; }

    /// <summary>Extra-turns suffix appended to an arc command carrying continuous-turn progress.</summary>
    protected abstract string ArcTurnsWord(int additionalTurns);

    /// <summary>Axis coordinate format string used for every emitted axis value.</summary>
    public string CoordinateFormat { get; set; } = StringTable.CachedString943();

    /// <summary>Feedrate format string used for every emitted F value.</summary>
    public string FeedrateFormat { get; set; } = StringTable.CachedString2047();

    /// <summary>Per-axis value difference, in millimetres, below which a coordinate is considered already emitted.</summary>
    public double CoordinateEpsilon { get; set; } = 5e-5;

    /// <summary>Per-element difference below which a tilt transform is considered identity or repeated.</summary>
    public double TiltRotationTolerance { get; set; } = 1e-6;

    /// <summary>The source piece of the line most recently yielded, or null when the line has no single source.</summary>
    public SyntaxPiece? SourcePieceOfTheLineYielded { get; private set; }

    /// <summary>Formats a numeric value using the given numeric format string, invariant-culture.</summary>
    protected static string FormatNumber(double value, string format) {
        return NcPatchUtil.FormatTagNumber(value, format);
    }

    /// <summary>Formats a coordinate using <see cref="CoordinateFormat"/>.</summary>
    protected string Coord(double value) {
        return FormatNumber(value, CoordinateFormat);
    }

    /// <summary>
    /// True when the tool length compensation commands are emitted ahead of the tilt commands;
    /// false — the default — when they follow them.
    /// </summary>
    protected virtual bool ToolLengthPrecedesTilt { get; } = false;

    /// <summary>
    /// True when the tool length compensation commands must be preceded by the default plane selection
    /// whenever another plane was written.
    /// </summary>
    protected virtual bool ToolLengthFollowsThePlane { get; } = false;

    /// <summary>
    /// Formats one rotary axis command word. <paramref name="lastWritten"/> is the value last written
    /// for that axis, or null when none was written yet.
    /// </summary>
    protected virtual string RotaryWord(string letter, double value, double? lastWritten) {
        return letter + Coord(value);
    }
    #endregion

    #region Compose lines of one sentence

    /// <inheritdoc/>
    public IEnumerable<string> ComposeLines(SyntaxPiece srcPiece, NcDiagnosticProgress? conversionProgress) {
        JsonObject? e = srcPiece?.JsonObject;
        if(e == null) {
            yield break;
        }

        if(!this._areRotaryValuesSeeded && e[StringTable.CachedText294()] == null &&
            e[StringTable.CachedString442()] is JsonObject seedState) {
            for(int axisIndex = 0; axisIndex < 3; axisIndex++) {
                this._lastRotary[axisIndex] ??=
                    SoftNcUtil.GetMachineStateDouble(seedState, RotaryAxisLetters[axisIndex]);
            }
            this._areRotaryValuesSeeded = true;
        }

        if(!this._isProgramBeginProcessed && HasComposableContent(e)) {
            this._isProgramBeginProcessed = true;
            string sourcePath = srcPiece!.Sentence?.FilePath ?? StringTable.CachedText17();
            foreach(string mfLine in this.HeaderLines(Path.GetFileName(sourcePath))) {
                yield return mfLine;
            }
        }

        #region Tool
        JsonObject? toolRecord = FindDerivedRecord(e, StringTable.CachedString793());
        if(toolRecord != null &&
            SoftNcUtil.GetParsedDouble(toolRecord, StringTable.CachedString820(), srcPiece, conversionProgress) is double parsedToolId) {
            int toolId = (int)parsedToolId;
            this._toolId = toolId;
            bool isGivenOrDerived = toolRecord[StringTable.CachedString794()]?.GetValue<bool>() == true;
            if(isGivenOrDerived ||
                (!this._hasToolChanged &&
                    toolRecord[StringTable.CachedString447()]?.GetValue<string>() == StringTable.CachedString2945())) {
                int? preparedToolId = SoftNcUtil.GetParsedDouble(
                    toolRecord, StringTable.CachedString3469(), srcPiece, conversionProgress) is double parsedPreparedToolId
                    ? (int)parsedPreparedToolId
                    : null;
                foreach(string mfLine in this.ComposeToolChangeLines(e, toolId, preparedToolId, srcPiece, conversionProgress)) {
                    yield return mfLine;
                }
            }
        }
        #endregion

        #region Spindle
        JsonObject? spindleRecord = FindDerivedRecord(e, StringTable.CachedText218());
        if(spindleRecord != null) {
            string? spindleRotationState = spindleRecord[StringTable.CachedString559()]?.GetValue<string>();
            double spindleSpeed = SoftNcUtil.GetParsedDouble(
                spindleRecord, StringTable.CachedString445(), srcPiece, conversionProgress) ?? 0;
            if(spindleRotationState == StringTable.CachedString370()) {
                this._held.RemoveAll(static held => held.IsSpindle);
                yield return this.SpindleStopLine;
            } else {
                this.HoldModalLine(true,
                    this.SpindleLine(spindleSpeed, spindleRotationState == StringTable.CachedString3468()), srcPiece);
            }
        }
        #endregion

        #region Coolant
        JsonObject? coolantRecord = FindDerivedRecord(e, StringTable.CachedText219());
        if(coolantRecord != null) {
            bool isOn = coolantRecord[StringTable.CachedString2214()]?.GetValue<bool>() == true;
            string? coolantType = coolantRecord[StringTable.CachedString842()]?.GetValue<string>();
            string coolantLine = this.CoolantLine(isOn, coolantType == StringTable.CachedString757());
            if(isOn) {
                this.HoldModalLine(false, coolantLine, srcPiece);
            } else {
                this._held.RemoveAll(static held => !held.IsSpindle);
                yield return coolantLine;
            }
        }
        #endregion

        #region Path
        if(e[StringTable.CachedText294()] is not JsonObject movementRecord) {
            yield break;
        }

        JsonObject? machineState = e[StringTable.CachedString442()] as JsonObject;
        vec3d_t absoluteTarget;
        if(machineState != null &&
            SoftNcUtil.GetVec3d(e, StringTable.CachedString553(), srcPiece, conversionProgress) is vec3d_t position) {
            absoluteTarget = position;
        } else {
            if(!this._hasMisingPathInfoBeenReported) {
                this._hasMisingPathInfoBeenReported = true;
                conversionProgress?.ConfigurationError(srcPiece, StringTable.CachedString3470(),
                    StringTable.CachedString3471(), null);
            }
            yield break;
        }
        #endregion

        #region Initial tool
        if(!this._hasToolChanged &&
            e[StringTable.CachedText216()] is JsonObject activeToolRecord &&
            SoftNcUtil.GetParsedDouble(activeToolRecord, StringTable.CachedString820(), srcPiece, conversionProgress) is double activeToolId) {
            this._toolId = (int)activeToolId;
            foreach(string mfLine in this.ComposeToolChangeLines(e, (int)activeToolId, null, srcPiece, conversionProgress)) {
                yield return mfLine;
            }
        }
        #endregion

        #region Tilt and tool length
        var commands = new List<string>();

        if(this.ToolLengthPrecedesTilt) {
            commands.AddRange(this.ComposeToolLengthCommands(e, srcPiece, conversionProgress));
        }

        commands.AddRange(this.ComposeTiltCommands(e, srcPiece, conversionProgress));

        if(!this.ToolLengthPrecedesTilt) {
            commands.AddRange(this.ComposeToolLengthCommands(e, srcPiece, conversionProgress));
        }

        if(commands.Count > 0) {
            foreach(string mfLine in this.FlushHeldLines()) {
                yield return mfLine;
            }

            foreach(string command in commands) {
                yield return command;
            }
        }
        #endregion

        #region Motion
        string? motionOperation = movementRecord[StringTable.CachedText295()]?.GetValue<string>();
        bool isRapid = movementRecord[StringTable.CachedString454()]?.GetValue<bool>() == true ||
            motionOperation == StringTable.CachedString455();
        double? feedrate = e[StringTable.CachedText217()]?.AsObject() is JsonObject feedRecord
            ? SoftNcUtil.GetParsedDouble(feedRecord, StringTable.CachedString446(), srcPiece, conversionProgress)
            : null;
        ArcPlan? arc = motionOperation == StringTable.CachedString829()
            ? PlanArc(e, srcPiece, this._lastPosition, this._lastTilt, this._isTiltActive, conversionProgress)
            : null;

        var words = new List<string>();
        var isLinearWritten = new bool[3];
        for(int i = 0; i < 3; ++i) {
            double value = absoluteTarget.At(i);
            bool isChanged = this._lastLinear[i] is double lastValue
                ? Math.Abs(value - lastValue) > this.CoordinateEpsilon
                : true;
            bool isForcedByArc = arc != null && i != arc.NormalAxis;
            if(isChanged | isForcedByArc) {
                words.Add(LinearAxisLetters[i] + this.Coord(value));
                isLinearWritten[i] = true;
            }
        }

        if(arc != null) {
            for(int i = 0; i < 3; ++i) {
                if(i != arc.NormalAxis) {
                    words.Add(ArcCenterLetters[i] + this.Coord(arc.CenterOffset.At(i)));
                }
            }
            if(arc.AdditionalTurns > 0) {
                words.Add(this.ArcTurnsWord(arc.AdditionalTurns));
            }
        }

        var rotaryWritten = new double?[3];
        for(int i = 0; i < 3; ++i) {
            double? rotary = SoftNcUtil.GetMachineStateDouble(machineState, RotaryAxisLetters[i]);
            if(rotary.HasValue &&
                (!this._lastRotary[i].HasValue ||
                    Math.Abs(rotary.Value - this._lastRotary[i]!.Value) > this.CoordinateEpsilon)) {
                words.Add(this.RotaryWord(RotaryAxisLetters[i], rotary.Value,
                    this._isRotaryWritten[i] ? this._lastRotary[i] : null));
                rotaryWritten[i] = rotary;
            }
        }

        if(words.Count == 0) {
            this._lastPosition = absoluteTarget;
            yield break;
        }

        if(!isRapid && feedrate is double feed) {
            double roundedFeed = Math.Round(feed, 2);
            if(double.IsNaN(this._lastFeedrate) || Math.Abs(roundedFeed - this._lastFeedrate) > 1e-9) {
                words.Add(StringTable.CachedText321() + FormatNumber(feed, this.FeedrateFormat));
                this._lastFeedrate = roundedFeed;
            }
        }

        var lineWords = new List<string>();
        string motionWord = arc == null
            ? (isRapid ? this.RapidWord : this.LinearWord)
            : (arc.IsCounterClockwise ? this.CounterClockwiseArcWord : this.ClockwiseArcWord);
        if(arc != null && arc.PlaneWord != this._modalPlane) {
            lineWords.Add(arc.PlaneWord);
            this._modalPlane = arc.PlaneWord;
            this._writtenPlane = arc.PlaneWord;
        }
        if(arc != null || this._lastMotionWord != motionWord) {
            lineWords.Add(motionWord);
        }
        this._lastMotionWord = motionWord;
        lineWords.AddRange(words);

        for(int i = 0; i < 3; ++i) {
            if(rotaryWritten[i].HasValue) {
                this._lastRotary[i] = rotaryWritten[i];
                this._isRotaryWritten[i] = true;
            }
            if(isLinearWritten[i]) {
                this._lastLinear[i] = absoluteTarget.At(i);
            }
        }
        this._lastPosition = absoluteTarget;

        foreach(string mfLine in this.FlushHeldLines()) {
            yield return mfLine;
        }

        yield return string.Join(StringTable.CachedString489(), lineWords);
        #endregion
    }

    /// <summary>Cancels active compensation and tilt, retracts, changes the tool and re-holds the running spindle and coolant.</summary>
    private IEnumerable<string> ComposeToolChangeLines(JsonObject e, int toolId, int? preparedToolId,
        SyntaxPiece? srcPiece, NcDiagnosticProgress? conversionProgress) {
        this._hasToolChanged = true;
        if(this._isToolLengthActive) {
            foreach(string mfLine in this.ToolLengthCancelLines()) {
                yield return mfLine;
            }
            this._isToolLengthActive = false;
            this._toolLengthToolId = int.MinValue;
        }

        if(this._isTiltActive) {
            foreach(string mfLine in this.TiltCancelLines()) {
                yield return mfLine;
            }
            this._isTiltActive = false;
            this._lastTilt = mat4d_t.Idt;
            this._activeTilt = mat4d_t.Idt;
        }

        foreach(string mfLine in this.ToolChangeRetractLines()) {
            yield return mfLine;
        }

        this.ResetModalState();

        foreach(string mfLine in this.ToolChangeLines(toolId, preparedToolId)) {
            yield return mfLine;
        }

        if(!this._held.Exists(static held => held.IsSpindle) &&
            e[StringTable.CachedText218()] is JsonObject spindleRecord) {
            string? spindleRotationState = spindleRecord[StringTable.CachedString559()]?.GetValue<string>();
            if(spindleRotationState != null && spindleRotationState != StringTable.CachedString370() &&
                SoftNcUtil.GetParsedDouble(spindleRecord, StringTable.CachedString445(), srcPiece, conversionProgress) is double spindleSpeed &&
                spindleSpeed > 0) {
                this.HoldModalLine(true,
                    this.SpindleLine(spindleSpeed, spindleRotationState == StringTable.CachedString3468()), srcPiece);
            }
        }

        if(!this._held.Exists(static held => !held.IsSpindle) &&
            e[StringTable.CachedText219()] is JsonObject coolantRecord &&
            coolantRecord[StringTable.CachedString2214()]?.GetValue<bool>() == true) {
            string? coolantType = coolantRecord[StringTable.CachedString842()]?.GetValue<string>();
            this.HoldModalLine(false, this.CoolantLine(true, coolantType == StringTable.CachedString757()), srcPiece);
        }
    }

    /// <summary>Holds a spindle or coolant line until the next flush, replacing a held line of the same kind.</summary>
    private void HoldModalLine(bool isSpindle, string line, SyntaxPiece? source) {
        this._held.RemoveAll(held => held.IsSpindle == isSpindle);
        this._held.Add((isSpindle, line, source));
    }

    /// <summary>Yields the held lines, each attributed to its own source piece.</summary>
    private IEnumerable<string> FlushHeldLines() {
        if(this._held.Count == 0) {
            yield break;
        }

        (bool IsSpindle, string Line, SyntaxPiece? Source)[] heldLines = this._held.ToArray();
        this._held.Clear();
        foreach((bool _, string line, SyntaxPiece? source) in heldLines) {
            this.SourcePieceOfTheLineYielded = source;
            try {
                yield return line;
            } finally {
                this.SourcePieceOfTheLineYielded = null;
            }
        }
    }

    /// <summary>Forgets the modal words and last written positions, so the next motion is written in full.</summary>
    private void ResetModalState() {
        this._lastMotionWord = null;
        this._modalPlane = null;
        this._lastFeedrate = double.NaN;
        this._lastPosition = null;
        for(int i = 0; i < 3; i++) {
            this._lastLinear[i] = null;
            this._lastRotary[i] = null;
            this._isRotaryWritten[i] = false;
        }
    }

    /// <summary>Re-expresses the last written positions in the frame of the new tilt.</summary>
    private void RemapLastPositions(mat4d_t tilt) {
        if(!this._lastPosition.HasValue &&
            !this._lastLinear[0].HasValue && !this._lastLinear[1].HasValue && !this._lastLinear[2].HasValue) {
            return;
        }

        mat4d_t remap = this._activeTilt * tilt.GetInverse();
        if(this._lastLinear[0] is double x && this._lastLinear[1] is double y && this._lastLinear[2] is double z) {
            vec3d_t remapped = new vec3d_t(x, y, z) * remap;
            for(int i = 0; i < 3; i++) {
                this._lastLinear[i] = remapped.At(i);
            }
        } else {
            for(int i = 0; i < 3; i++) {
                this._lastLinear[i] = null;
            }
        }

        if(this._lastPosition is vec3d_t lastPosition) {
            this._lastPosition = lastPosition * remap;
        }
    }

    /// <summary>The record under the key, or null when it is missing or marked as not to be composed.</summary>
    private static JsonObject? FindDerivedRecord(JsonObject e, string key) {
        if(e[key] is not JsonObject record) {
            return null;
        }
        if(record[StringTable.CachedString493()] != null) {
            return null;
        }
        return record;
    }

    /// <summary>True when the sentence carries a tool, spindle, coolant or path record.</summary>
    private static bool HasComposableContent(JsonObject e) {
        return FindDerivedRecord(e, StringTable.CachedString793()) != null ||
            FindDerivedRecord(e, StringTable.CachedText218()) != null ||
            FindDerivedRecord(e, StringTable.CachedText219()) != null ||
            e[StringTable.CachedText294()] is JsonObject;
    }

    private static mat4d_t GetTiltTransform(JsonObject e) {
        mat4d_t first = TransformationUtil.GetTransformBySource(e, StringTable.CachedString571());
        mat4d_t second = TransformationUtil.GetTransformBySource(e, StringTable.CachedString566());
        return first * second;
    }

    private static bool IsNearlyEqual(mat4d_t a, mat4d_t b, double tolerance) {
        for(int i = 0; i < 16; i++) {
            if(Math.Abs(a.m[i] - b.m[i]) > tolerance) {
                return false;
            }
        }
        return true;
    }

    private static bool IsNearlyIdentity(mat4d_t a, double tolerance) {
        return IsNearlyEqual(a, mat4d_t.Idt, tolerance);
    }

    /// <summary>
    /// Plans the arc words from the arc record: the plane from the dominant normal axis, the direction from
    /// its sign and the center relative to the start point. Null when the record or the start point is missing,
    /// or when the arc does not lie in a principal plane.
    /// </summary>
    private static ArcPlan? PlanArc(JsonObject e, SyntaxPiece? srcPiece, vec3d_t? lastPosition,
        mat4d_t tilt, bool isTilted, NcDiagnosticProgress? conversionProgress) {
        if(e[StringTable.CachedString2210()] is not JsonObject arcRecord || lastPosition is not vec3d_t start) {
            return null;
        }

        vec3d_t center = new vec3d_t(
            SoftNcUtil.GetMachineStateDouble(arcRecord, StringTable.CachedString2304()) ?? 0,
            SoftNcUtil.GetMachineStateDouble(arcRecord, StringTable.CachedString2305()) ?? 0,
            SoftNcUtil.GetMachineStateDouble(arcRecord, StringTable.CachedString2306()) ?? 0);
        vec3d_t normal = new vec3d_t(
            SoftNcUtil.GetMachineStateDouble(arcRecord, StringTable.CachedString2307()) ?? 0,
            SoftNcUtil.GetMachineStateDouble(arcRecord, StringTable.CachedString2308()) ?? 0,
            SoftNcUtil.GetMachineStateDouble(arcRecord, StringTable.CachedString2309()) ?? 0);
        int turns = (int)(SoftNcUtil.GetMachineStateDouble(arcRecord, StringTable.CachedString2310()) ?? 1);

        vec3d_t localCenter = isTilted ? center * tilt.GetInverse() : center;
        vec3d_t localNormal = isTilted ? normal * tilt.NoTransMat.GetInverse() : normal;

        int normalAxis = 0;
        for(int i = 1; i < 3; i++) {
            if(Math.Abs(localNormal.At(i)) > Math.Abs(localNormal.At(normalAxis))) {
                normalAxis = i;
            }
        }

        if(Math.Abs(localNormal.At(normalAxis)) < 0.999999) {
            conversionProgress?.UnsupportedErrorFmt(srcPiece, StringTable.CachedString2311(),
                FormattableStringFactory.Create(StringTable.CachedString2312(), localNormal), null);
            return null;
        }

        string planeWord;
        switch(normalAxis) {
            case 0:
                planeWord = StringTable.CachedString624();
                break;
            case 1:
                planeWord = StringTable.CachedString623();
                break;
            default:
                planeWord = StringTable.CachedString622();
                break;
        }

        return new ArcPlan {
            NormalAxis = normalAxis,
            PlaneWord = planeWord,
            IsCounterClockwise = localNormal.At(normalAxis) > 0,
            CenterOffset = localCenter - start,
            AdditionalTurns = Math.Max(0, turns - 1),
        };
    }

    private sealed class ArcPlan {
        public int NormalAxis;
        public string PlaneWord = null!;
        public bool IsCounterClockwise;
        public vec3d_t CenterOffset;
        public int AdditionalTurns;
    }

    #endregion

    #region Tilt

    /// <summary>Commands that follow a change of the tilt transform: a cancel for identity, otherwise the tilt commands.</summary>
    IEnumerable<string> ComposeTiltCommands(JsonObject obj, SyntaxPiece? reporter, NcDiagnosticProgress? conversionProgress) {
        mat4d_t tilt = GetTiltTransform(obj);
        if(IsNearlyEqual(tilt, this._lastTilt, this.TiltRotationTolerance)) {
            yield break;
        }

        bool isIdentity = IsNearlyIdentity(tilt, this.TiltRotationTolerance);
        IReadOnlyList<string>? tiltLines = null;
        bool isComposed = isIdentity || this.TryComposeTiltLines(tilt, out tiltLines);
        if(isIdentity) {
            foreach(string line in this.TiltCancelLines()) {
                yield return line;
            }
            this._isTiltActive = false;
        } else if(isComposed) {
            foreach(string line in tiltLines!) {
                yield return line;
            }
            this._isTiltActive = true;
        } else {
            conversionProgress?.UnsupportedError(reporter, StringTable.CachedString3472(),
                StringTable.CachedString3473(), null);
        }

        if(isComposed) {
            this.RemapLastPositions(tilt);
            this._activeTilt = tilt;
        }

        this._lastTilt = tilt;
    }

    #endregion

    #region Compose lines of trailer

    /// <inheritdoc/>
    public IEnumerable<string> ComposeTrailerLines(NcDiagnosticProgress? conversionProgress) {
        if(!this._isProgramBeginProcessed) {
            yield break;
        }

        foreach(string mfLine in this.FlushHeldLines()) {
            yield return mfLine;
        }

        if(this._isToolLengthActive) {
            foreach(string mfLine in this.ToolLengthCancelLines()) {
                yield return mfLine;
            }
        }

        if(this._isTiltActive) {
            foreach(string mfLine in this.TiltCancelLines()) {
                yield return mfLine;
            }
        }

        foreach(string mfLine in this.ProgramEndLines()) {
            yield return mfLine;
        }
    }
    #endregion

    #region Tool Length Compensation

    IEnumerable<string> ComposeToolLengthCommands(JsonObject obj, SyntaxPiece? reporter, NcDiagnosticProgress? conversionProgress) {
        if(obj[StringTable.CachedString426()] is not JsonObject) {
            yield break;
        }

        double? parsedToolId = obj[StringTable.CachedText216()]?.AsObject() is JsonObject toolRecord
            ? SoftNcUtil.GetParsedDouble(toolRecord, StringTable.CachedString820(), reporter, conversionProgress)
            : null;
        int toolId = (int)(parsedToolId ?? this._toolId);
        if(this._isToolLengthActive && this._toolLengthToolId == toolId) {
            yield break;
        }

        if(this.ToolLengthFollowsThePlane && this._writtenPlane != StringTable.CachedString622()) {
            yield return StringTable.CachedString622();
            this._writtenPlane = StringTable.CachedString622();
            this._modalPlane = StringTable.CachedString622();
        }

        foreach(string line in this.ToolLengthLines(toolId, this._isToolLengthActive)) {
            yield return line;
        }

        this._toolLengthToolId = toolId;
        this._isToolLengthActive = true;
    }

    #endregion
}
