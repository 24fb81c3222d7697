/*
 * A TextBox that turns on both scroll bars as needed and, after every text change, puts the caret
 * at the end and scrolls there, so appended text stays in view.
 */
using System;
using System.Windows.Controls;


namespace XView.MVVM
{
    public class ScrollingTextBox : TextBox
    {
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            CaretIndex = Text.Length;
            ScrollToEnd();
        }
    }
}
