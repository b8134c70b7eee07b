/*
 * Receives four record kinds; the CL strip position arrives by read-only reference through in.
 */
namespace Hi.MachiningSteps
{
		public interface IMachiningResultSink
		{
			void AddClStripPos(in ClStripPosRecord pos);

			void AddMachiningStep(MachiningStepRecord step);

			void AddStepBrief(StepBrief brief);

			void AddSyntaxPiece(SyntaxPieceRecord piece);
		}
	}
