/*
 * Groups an allocated width and height with the Window they belong to.
 */
using Microsoft.Maui.Controls;


namespace LorraTix.Messages.UI
{
    public class SizeAllocatedEventArgs
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public Window Window { get; set; }
    }
}
