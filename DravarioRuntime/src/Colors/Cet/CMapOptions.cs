/*
 * Holds the settings for building a colour map, with defaults equal to the CMap constructor's, and
 * can produce an independent copy.
 */
namespace Dravario.Runtime.Colors.Cet
{
    public class CMapOptions
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int SplineOrder { get; set; } = 3;
        public bool Equalize { get; set; } = true;
        public int EqualizeIterations { get; set; } = 3;
        public double EqualizeWeightL { get; set; } = 1.0;
        public double EqualizeWeightA { get; set; }
        public double EqualizeWeightB { get; set; }
        public CMapDeltaEFormula DeltaEFormula { get; set; } = CMapDeltaEFormula.CIE76;
        public int NumColors { get; set; } = 256;
        /// <summary>
        /// Zero means no smoothing, since CMap smooths only for a positive value.
        /// </summary>
        public double Smooth { get; set; }

        /// <summary>
        /// Circular and Linear both read and write this one flag, so they always report opposite
        /// values.
        /// </summary>
        bool _linear = true;

        public bool Circular
        {
            get => _linear == false;
            set => _linear = value == false;
        }

        public bool Linear
        {
            get => _linear;
            set => _linear = value;
        }

        public List<LabColorF> ColorPoints = [];

        /// <summary>
        /// Copies every setting; ColorPoints gets a new list, so adding or removing points in the
        /// clone leaves this instance untouched.
        /// </summary>
        public CMapOptions Clone()
        {
            return new()
            {
                Name = Name,
                Description = Description,
                SplineOrder = SplineOrder,
                Equalize = Equalize,
                EqualizeIterations = EqualizeIterations,
                EqualizeWeightL = EqualizeWeightL,
                EqualizeWeightA = EqualizeWeightA,
                EqualizeWeightB = EqualizeWeightB,
                DeltaEFormula = DeltaEFormula,
                NumColors = NumColors,
                Smooth = Smooth,
                _linear = _linear,
                ColorPoints = [.. ColorPoints]
            };
        }
    }
}
