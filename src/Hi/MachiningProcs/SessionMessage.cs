/*
 * Wraps one progress payload of any type with a position index and exposes typed views of that
 * single payload for display. Each typed property casts the one Data field with `as`, so setting
 * any of them replaces what was stored, and the other views then read null. Message,
 * MessageOrNcText, Tags and MessageRoleText each build text from whichever view is non-null, in a
 * fixed priority order.
 */
using Hi.CutterLocations.ClStrips;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.Geom.UnitUtils;
using Hi.NcParsers;
using System;
using System.Collections.Generic;
using System.Linq;
using Hi.MachiningSteps;
using Hi.Common.FileLines;

namespace Hi.MachiningProcs
{
    public class SessionMessage
    {

        int index = 0;
        object data = null;

        [MachiningSteps.Present("Message Index", "M.I.", PhysicsUnit.None, "G")]
        public int Index { get => index; set => index = value; }
        public object Data { get => data; set => data = value; }

        public IIndexedFileLine DirectInstantSourceCommand
        {
            get => Data as IIndexedFileLine;
            set => Data = value;
        }
        public IIndexedFileLine InstantSourceCommand
        {
            // Uses a line stored directly as the payload first. If the payload is a ClStripPos
            // whose State is a MachiningStep, it takes the first file line of that step's source
            // sentence. It is null for any other payload.
            get => 
                DirectInstantSourceCommand ?? 
                (ClStripPos?.State as MachiningStep)?.
                SourceCommand?.GetSentence().FirstIndexedFileLine;
        }

        public MachiningStep MachiningStep => ClStripPos?.State as MachiningStep;
        public ClStripPos ClStripPos
        {
            get => Data as ClStripPos;
            set => Data = value;
        }
        public MultiTagMessage MultiTagMessage
        {
            get => Data as MultiTagMessage;
            set => Data = value;
        }
        public MessageFlag MessageFlag
        {
            get => Data as MessageFlag;
            set => Data = value;
        }
        public Exception Exception
        {
            get => Data as Exception;
            set => Data = value;
        }
        [MachiningSteps.Present("Message", "Msg", PhysicsUnit.None, "G")]
        public string Message =>
            MultiTagMessage?.Message?.ToString() ?? 
            Exception?.ToString();
        /// <summary>
        /// The NC line text comes first, so a step position shows its source line instead of its
        /// own ToString. It then falls back to the message, the exception and finally the payload's
        /// ToString.
        /// </summary>
        [MachiningSteps.Present("Message/NC", "Msg/NC", PhysicsUnit.None, "G")]
        public string MessageOrNcText =>
            InstantSourceCommand?.GetIndexedFileLine()?.Line ??
            MultiTagMessage?.
            Message?.
            ToString() ??
            Exception?.ToString() ??
            Data?.
            ToString();
        public HashSet<string> Tags
        {
            get
            {
                if (MultiTagMessage is not null)
                    return MultiTagMessage.Tags;
                // Without a MultiTagMessage, the set holds at most one tag, picked in the order
                // Exception, Command, Step; it is empty for other payloads.
                var r = new HashSet<string>(1);
                if (Exception is not null)
                    r.Add("Exception");
                else if (DirectInstantSourceCommand is not null)
                    r.Add("Command");
                else if (MachiningStep is not null)
                    r.Add("Step");
                return r;
            }
        }
        public SessionMessage(int index, object src)
        {
            Index = index;
            Data = src;
        }

        /// <summary>
        /// Matches the exact runtime type name, so a derived exception such as
        /// InvalidOperationException falls to the default arm and shows its own type name. Tags are
        /// sorted before joining, so {b, a} gives "a", StringSplitter, "b".
        /// </summary>
        [MachiningSteps.Present("Role", "Role", PhysicsUnit.None, "G")]
        public string MessageRoleText =>
            Data?.GetType().Name switch
            {
                nameof(ClStripPos) =>
                ClStripPos.State?.GetType().Name == nameof(MachiningStep) ?
                "Step" : "Point",
                nameof(MessageFlag) => MessageFlag.Flag.ToString(),
                nameof(MultiTagMessage) => MultiTagMessage.Tags.Count == 0 ? "None" :
                string.Join(MachiningStep.StringSplitter, MultiTagMessage.Tags.Order()),
                nameof(Exception) => "Exception",
                _ => DirectInstantSourceCommand is not null ? "Command" : Data?.GetType().Name ?? "Null"
            };

        public override string ToString() => Data?.ToString();
    }
}
