/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.Keywords {

    public class MachineCoordinateState {
        public MachineCoordinateState() {

        }
    }
}
