// Replacement for Transitionals' Transition and TranslateTransition.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Transitionals.Controls;

namespace Transitionals
{
    public abstract class Transition : DependencyObject
    {
        public Duration Duration { get; set; } = new Duration(TimeSpan.FromSeconds(1));

        /// <summary>
        /// Animates the element that has just been given new content.
        /// </summary>
        protected internal abstract void BeginTransition(TransitionElement element);
    }
}

namespace Transitionals.Transitions
{
    /// <summary>
    /// Moves the new content from StartPoint to EndPoint, both in units of the element's size.
    /// </summary>
    public class TranslateTransition : Transition
    {
        public Point StartPoint { get; set; }

        public Point EndPoint { get; set; }

        protected internal override void BeginTransition(TransitionElement element)
        {
            var transform = new TranslateTransform();
            element.RenderTransform = transform;
            transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(StartPoint.X * element.ActualWidth, EndPoint.X * element.ActualWidth, Duration));
            transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(StartPoint.Y * element.ActualHeight, EndPoint.Y * element.ActualHeight, Duration));
        }
    }
}
