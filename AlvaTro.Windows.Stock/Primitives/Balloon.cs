using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// The pop-up that shows an event bullet's dates and description; its DataContext is the
    /// <see cref="EventBullet"/>.
    /// </summary>
    public class Balloon : Control
    {
        /// <summary>
        /// Creates a new instance of the <see cref="Balloon"/>.
        /// </summary>
        public Balloon()
        {
            DefaultStyleKey = typeof(Balloon);
        }

        /// <summary>
        /// Gets or sets the corner radius of the balloon's border.
        /// </summary>
        [Category("Appearance")]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>Identifies the <see cref="CornerRadius"/> dependency property.</summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(Balloon),
            new PropertyMetadata(new CornerRadius(0)));
    }
}
