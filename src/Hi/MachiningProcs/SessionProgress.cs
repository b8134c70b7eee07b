/*
 * Collects progress reports as an indexed, thread-synchronised list of SessionMessage and notifies
 * listeners through events. Report and Add append at the end. Insert places an entry by NC line
 * order and then renumbers the entries after it. GetSourceCommand and GetFliteredList read the
 * list by each message's Index, so Index must match list position.
 */
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.NcParsers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using System.Diagnostics.Contracts;
using System.Diagnostics.Tracing;

namespace Hi.MachiningProcs
{
    public class SessionProgress : IProgress<object>
    {

        SynList<SessionMessage> mlist = new SynList<SessionMessage>(8);
        public event Action CollectionItemChanged;
        public event Action CollectionCleared;
        public event Action<SessionMessagePack> CollectionItemAdded;

        /// <summary>
        /// 机床工作消息队列.
        /// </summary>
        public SynList<SessionMessage> MessageCollection { get => mlist; internal set => mlist = value; }
        /// <summary>
        /// 已经读取完成的下一个位置.
        /// </summary>
        public int StableIndex { get => stableIndex; internal set => stableIndex = value; }
        public void SetStableIndexToEnd() => StableIndex = MessageCollection.Count;


        int stableIndex = 0;

        public SessionProgress()
        {

        }

        public object Add(object entry)
        {
            // The new message's Index is the count before adding, which is the slot it occupies.
            // Listeners get the added pack first, then the general change event.
            var r = new SessionMessage(MessageCollection.Count, entry);
            MessageCollection.Add(r);
            CollectionItemAdded?.Invoke(new SessionMessagePack(this, r));
            CollectionItemChanged?.Invoke();
            return r;
        }
        public void Report(object entry) => Add(entry);
        /// <summary>
        /// Scans from the end for the last message holding a direct source line. Example with mixed
        /// indices [10, 12, 15]: with tgt 11, 15 is skipped and 12 equals tgt+1, so the entry goes
        /// before 12. With tgt 13, 15 is skipped and 12 is at most 13, so the entry is appended at
        /// the end. If no message qualifies, the entry is dropped.
        /// </summary>
        internal void Insert(IGetSentence commandSource, object entry)
        {
            if (commandSource is null)
                return;
            var ix0 = commandSource.GetSentence().FirstIndexedFileLine;
            if (ix0 is null)
                return;

            var lx = MessageCollection.Count;
            var tgt = FileLineUtil.MixedIndex(ix0);
            // 插入位置.
            var pos = -1;
            for (int i = lx - 1; i >= 0; i--)
            {
                var src = MessageCollection[i].DirectInstantSourceCommand;
                if (src is not null)
                {
                    var qx = FileLineUtil.MixedIndex(src);
                    if (qx == tgt + 1)
                    {
                        var r = new SessionMessage(i, entry);
                        MessageCollection.Insert(i, r);
                        CollectionItemAdded?.Invoke(new SessionMessagePack(this, r));
                        CollectionItemChanged?.Invoke();
                        pos = i;
                        break;
                    }
                    else if (qx <= tgt)
                    {
                        var r = new SessionMessage(lx, entry);
                        MessageCollection.Insert(lx, r);
                        CollectionItemAdded?.Invoke(new SessionMessagePack(this, r));
                        CollectionItemChanged?.Invoke();
                        pos = lx;
                        break;
                    }
                }
            }
            // Events above fire before later entries are renumbered. After an append at lx, this
            // loop runs zero times.
            if (pos != -1)
            {
                lx = MessageCollection.Count;
                for (int i = pos + 1; i < lx; i++)
                    MessageCollection[i].Index = i;
            }
        }
        public void Clear()
        {
            MessageCollection.Clear();
            CollectionItemChanged?.Invoke();
            CollectionCleared?.Invoke();
        }

        /// <summary>
        /// Walks back from the message's own slot, so a step or point inherits the nearest earlier
        /// source line.
        /// </summary>
        public IIndexedFileLine GetSourceCommand(SessionMessage machiningMessage)
        {
            for (int i = machiningMessage.Index; i >= 0; i--)
            {
                var r = MessageCollection[i].InstantSourceCommand;
                if (r is not null)
                    return r;
            }
            return null;
        }

        public List<SessionMessage> GetFliteredList(FilterFlag flags, string filterText)
        {
            var input = filterText?.ToLower();
            var lx = MessageCollection.Count;
            List<SessionMessage> r = new List<SessionMessage>(MessageCollection.Count);
            for (int i = 0; i < lx; i++)
            {
                SessionMessage o = null;
                // The count was read once, so if the list shrinks meanwhile, reading past its end
                // stops the scan instead of failing.
                try
                {
                    o = MessageCollection[i];
                }
                catch (ArgumentOutOfRangeException)
                {
                    break;
                }
                if (!string.IsNullOrEmpty(filterText))
                {
                    // Matching is case-insensitive, because both the text and the filter are
                    // lowered.
                    if (o?.MessageOrNcText?.ToLower().Contains(input) != true)
                        continue;
                }
                // Without the Step flag, step positions are dropped. Without the NC flag, direct
                // source lines are dropped. Example: NC|Progress keeps source lines and progress
                // messages but drops steps and error tags.
                if (flags.HasFlag(FilterFlag.Step) || o.MachiningStep is null)
                {
                    if (flags.HasFlag(FilterFlag.NC) || o.DirectInstantSourceCommand is null)
                    {
                        if (!flags.HasFlag(FilterFlag.Progress) &&
                            o.MultiTagMessage?.Tags?.Contains("Progress") == true)
                        {
                            continue;
                        }
                        // Only MultiTagMessage tags are checked, so a raw Exception payload passes
                        // even when Error is off.
                        if (!flags.HasFlag(FilterFlag.Error))
                        {
                            var tag = o.MultiTagMessage?.Tags;
                            if (tag?.Contains("DebugException") == true ||
                                tag?.Contains("Exception") == true ||
                                tag?.Contains("Context") == true
                                )
                            {
                                continue;
                            }
                        }
                        r.Add(o);
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// The values are single bits, so filters combine with `|`.
        /// </summary>
        [Flags]
        public enum FilterFlag
        {
            Step = 1 << 0,
            NC = 1 << 1,
            Progress = 1 << 2,
            Error = 1 << 3
        }
    }
}
