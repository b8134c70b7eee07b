/*
 * Defines a positional record of step flags whose last flag defaults to true, and a class holding
 * init-only step status values.
 */
using System;

namespace App.Selection
{
    internal readonly record struct StepFlagSet(int Index, bool IsOpen, bool IsFinal, bool IsMarked, bool IsEnabled = true);

    internal sealed class StepStatus
    {
        public bool HasInput { get; init; }
        public bool HasOutput { get; init; }
        public bool IsTracked { get; init; }
        public bool IsPending { get; init; }
        public bool IsCut { get; init; }
        public bool IsCompleted { get; init; }
        public bool IsFixed { get; init; }
        public double Scale { get; init; }
        public bool IsRotated { get; init; }
        public double Offset { get; init; }

        /// <summary>
        /// True when at least one of the tracked, cut or completed flags is set; the other flags do
        /// not affect it.
        /// </summary>
        public bool AnyFlagRaised => IsTracked || IsCut || IsCompleted;
    }
}
