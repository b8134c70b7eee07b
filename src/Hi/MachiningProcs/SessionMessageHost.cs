/*
 * Keeps the session's messages in a SynList and raises events when a message is added or inserted,
 * or when the list is cleared. Add, which IProgress<object>.Report also reaches, appends a
 * SessionMessage whose Index is its position. InsertBySentence places an error next to the
 * messages of neighbouring NC lines, then renumbers later items so that Index still matches
 * position. GetSourceCommand relies on that match to walk back to a source command, and
 * GetFliteredList copies out the messages that pass the flag and text filters.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.Messages;

namespace Hi.MachiningProcs
{
    public class SessionMessageHost : IProgress<object>
    {
        /// <summary>
        /// メッセージの一覧情報が更新されたときに発生します。
        /// </summary>
        public event Action? CollectionItemChanged;

        /// <summary>
        /// メッセージの一覧情報がクリアされたときに発生します。
        /// </summary>
        public event Action? CollectionCleared;

        /// <summary>
        /// アイテムが追加されたときに発生します。
        /// </summary>
        public event Action<SessionMessagePack>? CollectionItemAdded;

        private SynList<SessionMessage> messageCollection = new SynList<SessionMessage>(8);
        /// <summary>
        /// メッセージの集合
        /// </summary>
        public SynList<SessionMessage> MessageCollection
        {
            get => messageCollection;
            internal set => messageCollection = value;
        }

        /// <summary>
        /// 安定したメッセージのインデックス。<br/>
        /// 未処理パターン向け。<br/>
        /// コードが処理するメッセージが指すMessageCollectionのインデックス番号とも言えます。<br/>
        /// 未処理パターンはパターンが処理をするときに表示しますが、そのときには既に追加されているはずのメッセージがあります。<br/>
        /// この問題を解消するために、コードが起動したタイミングのインデックス番号を保持しておきます。
        /// </summary>
        /// <remarks>
        /// 一斉処理パターンでは順序が保持されますが、一斉処理パターンの中に未処理パターンがある可能性において起こる問題です。
        /// </remarks>
        public int StableIndex
        {
            get => stableIndex;
            internal set => stableIndex = value;
        }
        private int stableIndex;

        /// <summary>
        /// Records Count, which is the Index the next Add will assign; with five messages
        /// StableIndex becomes 5.
        /// </summary>
        public void SetStableIndexToEnd() => StableIndex = MessageCollection.Count;

        public object Add(object entry)
        {
            // Count before the add equals the position the message takes. Both events fire only
            // after the message is in the list, ItemAdded first.
            SessionMessage message = new SessionMessage(MessageCollection.Count, entry);
            MessageCollection.Add(message);
            CollectionItemAdded?.Invoke(new SessionMessagePack(this, message));
            CollectionItemChanged?.Invoke();
            return message;
        }

        /// <summary>
        /// Callers of IProgress&lt;object&gt; end up in Add, and the returned message is discarded.
        /// </summary>
        public void Report(object entry) => Add(entry);

        /// <summary>
        /// Returns without change when the sentence or its first indexed file line is null. Scans
        /// from the end and skips messages without DirectInstantSourceCommand. With a head
        /// MixedIndex of 10, a message from 12 is passed over, and a message from 11 gets the error
        /// inserted at its own index, just before it. A message from 10 or lower sends the error to
        /// the end of the list, and if nothing matches, nothing is inserted.
        /// </summary>
        internal void InsertBySentence(Hi.NcParsers.IGetSentence? sentence, object error)
        {
            if (sentence is null)
                return;

            var sentenceHead = sentence.GetSentence().FirstIndexedFileLine;
            if (sentenceHead is null)
                return;

            int count = MessageCollection.Count;
            int seekingNoTatal = FileLineUtil.MixedIndex(sentenceHead);
            var insertedIndex = -1;

            for (var index = count - 1; index >= 0; index--)
            {
                var existing = MessageCollection[index];
                var sourceCommand = existing.DirectInstantSourceCommand;

                if (sourceCommand is null)
                    continue;

                var roundTripTotalNo = FileLineUtil.MixedIndex(sourceCommand);
                if (roundTripTotalNo == seekingNoTatal + 1)
                {
                    var message = new SessionMessage(index, error);
                    MessageCollection.Insert(index, message);
                    CollectionItemAdded?.Invoke(new SessionMessagePack(this, message));
                    CollectionItemChanged?.Invoke();
                    insertedIndex = index;
                    break;
                }
                else if (roundTripTotalNo <= seekingNoTatal)
                {
                    var message = new SessionMessage(count, error);
                    MessageCollection.Insert(count, message);
                    CollectionItemAdded?.Invoke(new SessionMessagePack(this, message));
                    CollectionItemChanged?.Invoke();
                    insertedIndex = count;
                    break;
                }
            }

            // Insert shifts later items one place, so their Index is rewritten from the slot after
            // the new message; after an append at the end the loop does not run.
            if (insertedIndex != -1)
            {
                count = MessageCollection.Count;

                for (var index = insertedIndex + 1; index < count; index++)
                {
                    MessageCollection[index].Index = index;
                }
            }
        }

        public void Clear()
        {
            MessageCollection.Clear();
            CollectionItemChanged?.Invoke();
            CollectionCleared?.Invoke();

        }

        /// <summary>
        /// Reads by position from the message's Index down to 0 and returns the first
        /// InstantSourceCommand, or null, so it depends on Index matching position.
        /// </summary>
        public IIndexedFileLine? GetSourceCommand(SessionMessage machiningMessage)
        {
            for (int i = machiningMessage.Index; i >= 0; i--)
            {
                var message = MessageCollection[i];
                var sourceCommand = message.InstantSourceCommand;

                if (sourceCommand is not null)
                    return sourceCommand;
            }
            return null;
        }

        /// <summary>
        /// Count is read once. If the list shrinks mid-loop, the ArgumentOutOfRangeException ends
        /// the loop and returns what was gathered. Null or empty text passes every message;
        /// otherwise matching is a lower-cased Contains.
        /// </summary>
        public List<SessionMessage> GetFliteredList(FilterFlag flags, string? filterText)
        {
            var loweredSymbolText = filterText?.ToLower();
            var length = MessageCollection.Count;

            var list = new List<SessionMessage>(MessageCollection.Count);

            for (int index = 0; index < length; index++)
            {
                SessionMessage message = null!;

                try { message = MessageCollection[index]; }
                catch (ArgumentOutOfRangeException) { break; }

                if (string.IsNullOrEmpty(filterText) == false && message?.MessageOrNcText?.ToLower().Contains(loweredSymbolText) != true)
                    continue;

                // A message is dropped if it belongs to any category whose flag is unset; with
                // NC|Error, a message with a MachiningStep is excluded even if it has an error
                // tag.
                if (flags.HasFlag(FilterFlag.Step) == false && message.MachiningStep is not null)
                    continue;

                if (flags.HasFlag(FilterFlag.NC) == false && message.DirectInstantSourceCommand is not null)
                    continue;

                if (flags.HasFlag(FilterFlag.Progress) == false && message.MultiTagMessage?.Tags?.Contains(SessionMessageTags.I) == true)
                    continue;

                // Error covers the E, W and F tags together.
                if (flags.HasFlag(FilterFlag.Error) == false)
                {
                    var tags = message.MultiTagMessage?.Tags;
                    if (tags?.Contains(SessionMessageTags.E) == true || tags?.Contains(SessionMessageTags.W) == true || tags?.Contains(SessionMessageTags.F) == true)
                        continue;
                }

                list.Add(message);
            }

            return list;
        }

        /// <summary>
        /// Bits are 1, 2, 4 and 8, so flags combine with |, and Step|NC is 3.
        /// </summary>
        [Flags]
        public enum FilterFlag
        {
            Step = 1 << 0,
            NC = 1 << 1,
            Progress = 1 << 2,
            Error = 1 << 3,
        }
    }
}
