/*
 * Immutable result record: the positional members must be given at construction, while the
 * init-only properties below are optional extras set through an object initializer.
 */
using System;

namespace Dravario.One.Flim
{
    public sealed record FlimResult(
        FlimModel Model,
        long Start, long Stop,
        double ChannelPicoseconds,
        Guid? Recording,
        TimeWindow BackgroundSpan, TimeWindow TailSpan,
        double Background, double BackgroundError,
        ValueList<FitComponent> Components,
        double DeviancePerDegree, string Verdict, string Version)
    {
        public RegionOutline? Region { get; init; }
        public long? Photons { get; init; }
        public TimeWindow? Window { get; init; }
        /// <summary>
        /// Left unset, this and the other non-nullable doubles default to zero, whereas the
        /// nullable properties stay null.
        /// </summary>
        public double Shift { get; init; }
        public double ShiftError { get; init; }
        public double ReferenceLifetime { get; init; }
        public double ReferenceLifetimeError { get; init; }
        public FlimSpectrum? Spectrum { get; init; }
    }
}
