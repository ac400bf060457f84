/*
 * An adorner that draws a small black triangle near the right edge of an element, such as a column
 * header, to show the current sort direction, which is fixed when the adorner is constructed.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.ComponentModel;
using VD.Core.Instrumentation;

namespace VDownloader.UI
{
    /// <summary>
    /// This class implements an Adorner for sortable columns.
    /// </summary>
    public class SortAdorner : Adorner
    {
        private static Logger logger = Logger.Instance;
        /// <summary>
        /// Both shapes are 10 by 5: ascending points down with its tip at y=5, descending points up
        /// with its tip at y=0.
        /// </summary>
        private static readonly Geometry _AscGeometry = Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");
        private static readonly Geometry _DescGeometry = Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");

        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, ListSortDirection dir) : base(element)
        {
            this.Direction = dir;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            logger.Trace("OnRender");
            base.OnRender(drawingContext);

            // Don't render a generated item
            if (AdornedElement.RenderSize.Width < 20) return;

            // For a 100 by 25 element the offset is (85, 10), so the 10-wide triangle ends 5 px
            // from the right edge and is centred vertically.
            drawingContext.PushTransform(new TranslateTransform(
                AdornedElement.RenderSize.Width - 15,
                (AdornedElement.RenderSize.Height - 5) / 2));

            drawingContext.DrawGeometry(Brushes.Black, null,
                Direction == ListSortDirection.Ascending ? _AscGeometry : _DescGeometry);

            drawingContext.Pop();
        }

    }
}
