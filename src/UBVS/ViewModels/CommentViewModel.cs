using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A comment of the move list: its first line as the title, the lines after it as details.
    /// </summary>
    public class CommentViewModel : ICommentViewModel
    {
        public CommentViewModel(IEnumerable<string> lines)
        {
            Title = lines.FirstOrDefault() ?? "";
            Details = new ObservableCollection<string>(lines.Skip(1));
        }

        public string Title { get; }

        public ObservableCollection<string> Details { get; }
    }
}
