/*
 * Checks two behaviours of annotation models: how a shape's constructor turns its two corner
 * points into a position and size, and when a property setter raises PropertyChanged. A box is
 * stored as its top-left corner plus size, while an arrow keeps its start and end points as given.
 */
using Snipper.Domain.Models;

namespace Snipper.Domain.Tests
{
    public class AnnotationTests
    {
        [Fact]
        public void BoxIsNormalisedAndArrowKeepsItsDirection()
        {
            // Corners (50, 40) and (10, 20) are swapped into top-left (10, 20) with size 50 - 10 =
            // 40 by 40 - 20 = 20, so a box drawn in any direction ends with a positive size.
            var box = new ShapeAnnotation(ShapeType.Box, 50, 40, 10, 20, "#FF0000", "Transparent", 4);
            Assert.Equal((10.0, 20.0, 40.0, 20.0), (box.X, box.Y, box.Width, box.Height));

            // An arrow keeps both points in the order given, because swapping them would reverse
            // the direction it points.
            var arrow = new ShapeAnnotation(ShapeType.Arrow, 50, 40, 10, 20, "#FF0000", "Transparent", 4);
            Assert.Equal((50.0, 40.0, 10.0, 20.0), (arrow.X, arrow.Y, arrow.EndX, arrow.EndY));
        }

        [Fact]
        public void PropertyChangedIsRaisedOnlyForAChange()
        {
            var blur = new BlurAnnotation(1, 2, 3, 4);
            var changed = new List<string?>();
            blur.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            blur.X = 5;
            // Assigning the value X already holds must raise no second event, so the list holds
            // one entry.
            blur.X = 5;

            Assert.Equal(new[] { nameof(Annotation.X) }, changed);
        }
    }
}
