using CommunityToolkit.Mvvm.ComponentModel;

namespace Dravario.One.Flim.UI
{
    /// <summary>
    /// A single overlay layer of a decay plot with its name and visibility
    /// </summary>
    public sealed partial class DecayLayer : ObservableObject
    {
        private bool _byMode;
        private bool? _held;

        public DecayLayer(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The name of the layer
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// If the layer is shown - follows the mode while the
        /// user has not toggled it here
        /// </summary>
        public bool IsShown
        {
            get => _held ?? _byMode;
            set
            {
                // Setting the current value keeps the mode link and raises no Clicked.
                if (value == IsShown)
                {
                    return;
                }

                _held = value;
                Shown();
                // Raised only from this setter, never from Follow.
                Clicked?.Invoke();
            }
        }

        /// <summary>
        /// If the layer is shown and there is something to show
        /// </summary>
        public bool IsDrawn => IsShown && IsAvailable;

        /// <summary>
        /// If there is something to show for the layer
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDrawn))]
        private bool _isAvailable;

        /// <summary>
        /// Raised when the user toggles the layer
        /// </summary>
        internal event System.Action Clicked;

        /// <summary>
        /// Follows the mode unless the user toggled the layer
        /// since the last mode change
        /// </summary>
        internal void Follow(bool shown)
        {
            // Taken before the fields change so notifications go out only when the visible result
            // flips, e.g. held true and mode set to true raises nothing.
            var before = IsShown;
            _byMode = shown;
            // A mode change drops any user toggle, so the new mode value wins even over a choice
            // made since the last change.
            _held = null;

            if (IsShown != before)
            {
                Shown();
            }
        }

        private void Shown()
        {
            // IsDrawn is computed from IsShown, so it must be raised alongside.
            OnPropertyChanged(nameof(IsShown));
            OnPropertyChanged(nameof(IsDrawn));
        }
    }
}
