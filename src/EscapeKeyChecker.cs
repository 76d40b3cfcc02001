using System;
using System.Windows;
using System.Windows.Input;

namespace SharedViews
{
    /// <summary>
    /// Watches a window for the Escape key while one publish runs, and keeps the processing state
    /// up for a short minimum time from its creation.
    /// </summary>
    internal class EscapeKeyChecker : IDisposable
    {
        private static readonly TimeSpan MinimumProcessingTime = TimeSpan.FromSeconds(1);

        private readonly UIElement _element;
        private readonly DateTime _created = DateTime.Now;
        private bool _escapePressed;

        public EscapeKeyChecker(UIElement element)
        {
            _element = element;
            _element.PreviewKeyDown += Element_PreviewKeyDown;
        }

        private void Element_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _escapePressed = true;
            }
        }

        public bool IsTerminatedByEscapeKey()
        {
            return _escapePressed;
        }

        public TimeSpan GetRemainingTime()
        {
            return MinimumProcessingTime - (DateTime.Now - _created);
        }

        public bool HasRemainingTime()
        {
            return GetRemainingTime() > TimeSpan.Zero;
        }

        public void Dispose()
        {
            _element.PreviewKeyDown -= Element_PreviewKeyDown;
        }
    }
}
