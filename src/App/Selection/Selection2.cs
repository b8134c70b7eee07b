/*
 * Holds the mutable state of one selection: a source mode, a label, an id list with per-id
 * statuses, two bool arrays and position counters. Each property reads or writes its backing field
 * directly, with no checks or change tracking. IsAtStart is the only value derived from other
 * members.
 */
namespace App.Selection;

internal sealed class Selection2
{
    private EquipmentLinkMode source;

    private string label;

    private bool isEnabled;

    private bool isActive;

    private bool isReady;

    /// <summary>
    /// Index and Count both start at 0, so IsAtStart is false on a new instance until Count is set
    /// above zero.
    /// </summary>
    private int index;

    private int count;

    private bool hasChanges;

    public EquipmentLinkMode Source
    {
        get { return this.source; }
        set { this.source = value; }
    }

    public string Label
    {
        get { return this.label; }
        set { this.label = value; }
    }

    public System.Collections.Generic.IReadOnlyList<int> Ids
    {
        get { return this.ids; }
        set { this.ids = value; }
    }

    public System.Collections.Generic.IReadOnlyDictionary<int, StepStatus> EntriesById
    {
        get { return this.entriesById; }
        set { this.entriesById = value; }
    }

    public bool IsEnabled
    {
        get { return this.isEnabled; }
        set { this.isEnabled = value; }
    }

    public bool IsActive
    {
        get { return this.isActive; }
        set { this.isActive = value; }
    }

    public bool IsReady
    {
        get { return this.isReady; }
        set { this.isReady = value; }
    }

    public bool[] Flags
    {
        get { return this.flags; }
        set { this.flags = value; }
    }

    public bool[] Marks
    {
        get { return this.marks; }
        set { this.marks = value; }
    }

    public int Index
    {
        get { return this.index; }
        set { this.index = value; }
    }

    public int Count
    {
        get { return this.count; }
        set { this.count = value; }
    }

    public int Limit
    {
        get { return this.limit; }
        set { this.limit = value; }
    }

    public int Offset
    {
        get { return this.offset; }
        set { this.offset = value; }
    }

    public bool HasChanges
    {
        get { return this.hasChanges; }
        set { this.hasChanges = value; }
    }

    /// <summary>
    /// The collections start empty rather than null, so a fresh instance can be enumerated at once.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<int> ids = [];

    private System.Collections.Generic.IReadOnlyDictionary<int, StepStatus> entriesById = new System.Collections.Generic.Dictionary<int, StepStatus>();

    private bool[] flags = [];

    private bool[] marks = [];

    /// <summary>
    /// Limit and Offset start at -1 rather than 0.
    /// </summary>
    private int limit = -1;

    private int offset = -1;

    /// <summary>
    /// True only when Index is 0 and Count is positive: Index 0 with Count 3 gives true, while
    /// Index 0 with Count 0 gives false.
    /// </summary>
    public bool IsAtStart
    {
        get { return this.Index == 0 && this.Count > 0; }
    }
}
