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
        public Balloon()
        {
            DefaultStyleKey = typeof(Balloon);
        }

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(Balloon),
            new PropertyMetadata(new CornerRadius(0)));
    }
}
