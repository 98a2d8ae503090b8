/*
 * Plain data holders: a named image, a user with an observable collection of such items, and a
 * user paired with a save-recovery result.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace PrineLix.Clasess
{
    public class WebItem
    {
        public string Name { get; set; }
        public BitmapImage Image { get; set; }
    }

    public class TestServices
    {
        public UserInfo User { get; set; }

        public ObservableCollection<WebItem> WebItems { get; set; }
    }

    public class SaveRecovery
    {
        public UserInfo User { get; set; }

        public SaveRecoveryResult Result { get; set; }
    }
}
