/*
 * Holds one news button's content for binding: the date, the category badge text and brushes, and
 * the title. The two visibility properties collapse the date or the badge when its text is null or
 * empty.
 */
using System.Windows;
using System.Windows.Media;

namespace BrataRen.Ui
{
    // Content of one news button: date, category badge and title.
    public sealed class NewsRow
    {
        public string DateText { get; set; }
        public string CategoryText { get; set; }
        public Brush CategoryFill { get; set; }
        public Brush CategoryStroke { get; set; }
        public string Title { get; set; }

        public Visibility DateVisibility
        {
            get { return string.IsNullOrEmpty(DateText) ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility CategoryVisibility
        {
            get { return string.IsNullOrEmpty(CategoryText) ? Visibility.Collapsed : Visibility.Visible; }
        }
    }
}
