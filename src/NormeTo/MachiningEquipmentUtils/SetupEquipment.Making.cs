/*
 * Turns this authored setup into a standalone MachiningEquipment whose AuthoredFace points back to
 * it. The machining chain, fixture and table-to-component transform are each written to XML and a
 * new instance is generated from it, the workpiece is cloned and the tool duplicated. The axis
 * steps, spindle angle and key transform matrix are then copied from the authored chain, because
 * the regenerated chain starts at its defaults. Scalar settings are assigned next, error terms are
 * disabled if asked, and Evaluate runs last, once every member is in place.
 */
using System;
using System.Linq;
using App.Localization;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using TalvoVan;
using TalvoVan.Topo;
using Hi.Milling;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using Hi.NcMech.Xyzabc;
using NormeTo.Milling;

namespace NormeTo.MachiningEquipmentUtils
{
    public partial class SetupEquipment
    {
        /// <summary>
        /// Materialises machining equipment.
        /// </summary>
        /// <param name="baseDirectory">The base directory.</param>
        /// <param name="progress">The progress.</param>
        /// <param name="enableErrorTerms">The enable error terms.</param>
        public MachiningEquipment MaterialiseMachiningEquipment(string baseDirectory, IProgress<IMessage> progress, bool enableErrorTerms = true)
        {
            // A null directory is replaced by a fixed table value before any path below is built
            // from it.
            baseDirectory = baseDirectory ?? StringTable.CachedText17();

            var equipment = new MachiningEquipment
            {
                AuthoredFace = this
            };
            var srcMachine = MachiningChain;
            IMachiningChain mC = null;
            if (srcMachine != null)
            {
                // With no chain file, the chain resolves against the base directory. Otherwise it
                // resolves against the folder of its file, taken relative to that base, so
                // relative references inside the chain still resolve.
                var machineMachiningEquipmentDir = string.IsNullOrWhiteSpace(MachiningChainFile)
                    ? baseDirectory
                    : PathUtil.GetFileDirectory(baseDirectory, MachiningChainFile);
                // The source is made with exhibitionOnly true, and Gen builds a new chain from
                // that XML rather than reusing the authored object.
                mC = XFactory.Gen<IMachiningChain>(srcMachine.MakeXmlSource(machineMachiningEquipmentDir, null, true), machineMachiningEquipmentDir, progress);
            }

            // This runs whether or not a chain is authored; with none, both arguments are null.
            MechanismSolidShare.Share(srcMachine, mC);

            equipment.TableToComp = DuplicateTransformer(TableToComp, baseDirectory, progress);
            equipment.MachiningChain = mC;

            if (Fixture != null)
            {
                var f = XFactory.Gen<Fixture>(Fixture.MakeXmlSource(baseDirectory, null, true), baseDirectory, progress);
                MechanismSolidShare.Share(Fixture, f);
                equipment.Fixture = f;
            }
            if (Workpiece != null)
            {
                equipment.Workpiece = Workpiece.Clone(baseDirectory, progress);
            }
            equipment.MachiningTool = MachiningTool?.TryDuplicate<IMachiningTool>();

            // Propagate kinematic state from the authoring mechanisms to the materialised ones.
            // (The materialised mechanisms were created via XML round trip and start at their defaults,
            // so without this step they would not reflect the authored foot position or spindle angle.)
            if (srcMachine is IXyzabcMachineTool srcXyzabc
                && mC is IXyzabcMachineTool mcXyzabc)
            {
                if (srcXyzabc.McTransformers != null && mcXyzabc.McTransformers != null)
                {
                    TransformerUtil.SetSteps(mcXyzabc.McTransformers, TransformerUtil.GetSteps(srcXyzabc.McTransformers));
                }
                var srcSpindle = srcXyzabc.GetSpindleTransformer();
                if (srcSpindle != null)
                {
                    var mcSpindle = mcXyzabc.GetSpindleTransformer();
                    if (mcSpindle != null)
                    {
                        mcSpindle.Angle_rad = srcSpindle.Angle_rad;
                    }
                }
            }
            if (srcMachine is ClMillingDevice srcClDev
                && mC is ClMillingDevice mcClDev)
            {
                var srcKey = srcClDev.KeyTransformer;
                if (srcKey != null)
                {
                    var mcKey = mcClDev.KeyTransformer;
                    if (mcKey != null)
                    {
                        mcKey.SetMat(srcKey.GetMat(), srcKey.GetMatInv());
                    }
                }
            }

            equipment.SpindleCapability = SpindleCapability;
            equipment.CoolantHeatCondition = CoolantHeatCondition;
            equipment.AmbientTemperature_K = AmbientTemperature_K;
            if (!enableErrorTerms)
            {
                equipment.Asmb.DisableErrorTerms();
            }

            equipment.Evaluate();
            return equipment;
        }

        private static ITransformer DuplicateTransformer(ITransformer transformer, string baseDirectory, IProgress<IMessage> progress)
        {
            if (transformer == null)
            {
                return null;
            }
            // A missing transform stays null, but when the factory yields nothing from the
            // transform's XML the result falls back to a NoTransform instead of null.
            return XFactory.Gen<ITransformer>(transformer.MakeXmlSource(baseDirectory, null, true), baseDirectory, progress)
                   ?? new NoTransform();
        }
    }
}
