using ActiproSoftware.Windows.Controls.Ribbon.Controls;

namespace UBVS.Controls
{
    /// <summary>
    /// Overrides the actipro <see cref="CheckBox"/> for ribbon so that clicking anywhere on the element can
    /// check and uncheck the checkbox.
    /// </summary>
    public class RibbonCheckBox : CheckBox
    {

        /// <summary>
        /// Override empty so we don't uncheck twice when both OnToggle and OnClick are called.
        /// </summary>
        protected override void OnToggle()
        {
            // Nothing to do here, it's handled by OnClick()
        }
    }
}
