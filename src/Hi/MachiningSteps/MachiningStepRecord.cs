/*
 * Captures one MachiningStep as a read-only record whose fields are set once in the constructor.
 * Of reads the step's motion, collision pairs, actual time, index, source sentence and subtraction
 * brief. It makes fresh copies of the motion's value array and workpiece sequence pair, the pair
 * array and the time object, then passes everything to the constructor. Later edits to those
 * objects on the step therefore do not change the record.
 */
using System;
using Hi.Common;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// Immutable projection of a single <see cref="MachiningStep"/>.
    /// </summary>
    public sealed class MachiningStepRecord
    {
        private readonly int _stepIndex;
        private readonly NcParsers.SentenceSnapshot? _sentence;
        private readonly MachineMotionStep _motion;
        private readonly SubstractionBrief _substractionBrief;
        private readonly MachiningStep.CollidedKeyPair[]? _collidedKeyPairs;
        private readonly StepActualTime? _actualTime;

        public int StepIndex => _stepIndex;

        public NcParsers.SentenceSnapshot? Sentence => _sentence;

        /// <summary>
        /// Falls back to -1 when no sentence snapshot was captured, so callers can test for a
        /// missing source without a null check.
        /// </summary>
        public int SentenceIndex => Sentence?.SentenceIndex ?? -1;

        public MachineMotionStep Motion => _motion;

        public SubstractionBrief SubstractionBrief => _substractionBrief;

        public MachiningStep.CollidedKeyPair[]? CollidedKeyPairs => _collidedKeyPairs;

        public StepActualTime? ActualTime => _actualTime;

        public MachiningStepRecord(
            int stepIndex,
            NcParsers.SentenceSnapshot? sentence,
            MachineMotionStep motion,
            in SubstractionBrief substractionBrief,
            MachiningStep.CollidedKeyPair[]? collidedKeyPairs,
            StepActualTime? actualTime)
        {
            _stepIndex = stepIndex;
            _sentence = sentence;
            // Motion is required; sentence, collision pairs and actual time may be null.
            _motion = motion ?? throw new ArgumentNullException(nameof(motion));
            _substractionBrief = substractionBrief;
            _collidedKeyPairs = collidedKeyPairs;
            _actualTime = actualTime;
        }

        public static MachiningStepRecord Of(MachiningStep step)
        {
            if (step is null)
                throw new ArgumentNullException(nameof(step));

            // A step without motion is rejected with ArgumentException rather than
            // ArgumentNullException, because the step argument itself is not null.
            MachineMotionStep? motion = step.MachineMotionStep;
            if (motion is null)
                throw new ArgumentException(@"MachineMotionStep is null.", nameof(step));

            double[]? mcValues = motion.McValues;
            SeqPair<Geom.mat4d_t>? workpieceGeom = motion.SeqOnWorkpieceGeomCoordinate;

            // Starts from the copy constructor, then overwrites McValues with a cloned array and
            // builds a new SeqPair from the same pre and cur values, so the record does not share
            // these two objects with the live step.
            var copiedMotion = new MachineMotionStep(motion)
            {
                McValues = mcValues is null ? null : (double[])mcValues.Clone(),
                SeqOnWorkpieceGeomCoordinate = workpieceGeom is null
                    ? null
                    : new SeqPair<Geom.mat4d_t>(workpieceGeom.pre, workpieceGeom.cur),
            };

            MachiningStep.CollidedKeyPair[]? pairs = step.CollidedKeyPairs;
            if (pairs is not null)
            {
                for (int i = 0; i < pairs.Length; i++)
                {
                    // Each entry is checked before cloning; for example, a three-element array
                    // whose entry 1 is null throws with a message naming index 1. Clone copies the
                    // array only, so the pair objects themselves are shared with the step.
                    if (pairs[i] is null)
                    {
                        throw new ArgumentException(
                            $"Collided key pair at index {i} is null.",
                            nameof(step));
                    }
                }

                pairs = (MachiningStep.CollidedKeyPair[])pairs.Clone();
            }

            StepActualTime? actualTime = step.ActualTime;
            if (actualTime is not null)
            {
                actualTime = new StepActualTime
                {
                    Timecode = actualTime.Timecode,
                    Instant = actualTime.Instant,
                    IsInterpolated = actualTime.IsInterpolated,
                };
            }

            int stepIndex = step.StepIndex;
            var sentence = NcParsers.SentenceSnapshot.Of(step.SourceCommand);
            var motionCopy = copiedMotion;
            SubstractionBrief substractionBrief = step.SubstractionBrief;

            return new MachiningStepRecord(
                stepIndex,
                sentence,
                motionCopy,
                in substractionBrief,
                pairs,
                actualTime);
        }
    }
}
