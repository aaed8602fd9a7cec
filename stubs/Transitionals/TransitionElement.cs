// Replacement for Transitionals' TransitionElement: shows its content and runs the transition whenever the content changes.
using System.Windows;
using System.Windows.Controls;

namespace Transitionals.Controls
{
    public class TransitionElement : ContentControl
    {
        public static readonly DependencyProperty TransitionProperty = DependencyProperty.Register(
            "Transition", typeof(Transition), typeof(TransitionElement), new PropertyMetadata(null));

        public TransitionElement()
        {
            ClipToBounds = true;
        }

        public Transition Transition
        {
            get { return (Transition)GetValue(TransitionProperty); }
            set { SetValue(TransitionProperty, value); }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (oldContent != null)
            {
                // Only the new content moves here; the library also keeps the old content visible
                // during the transition.
                Transition?.BeginTransition(this);
            }
        }
    }
}
