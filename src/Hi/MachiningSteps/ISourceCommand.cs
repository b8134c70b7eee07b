/*
 * Source command contract: an indexed file line exposing read-only NC flag text.
 */
using Hi.Common.Presentation;
using Hi.Geom;
using Hi.Common.FileLines;

namespace Hi.MachiningSteps {
    public interface ISourceCommand : IFileLine, IFileLineIndex, IGetFileLineIndex, IGetIndexedFileLine, IGetSourceCommand {
        /// <summary>
        /// Displayed unitless with format string G.
        /// </summary>
        [Present("NC Flag", "NC Flag", Hi.Geom.UnitUtils.PhysicsUnit.None, "G")]
        public string FlagsText {
            get;
        }
    }
}
