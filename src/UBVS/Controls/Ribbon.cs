using System;
using System.Collections.Specialized;
using System.Windows;
using ActiproSoftware.Windows.Controls.Ribbon;

namespace UBVS.Controls
{
    /// <summary>
    /// Override of <see cref="Ribbon"/> to alleviate problems that occur with quick access toolbar items.
    /// </summary>
    public class Ribbon : ActiproSoftware.Windows.Controls.Ribbon.Ribbon
    {
        /// <summary>
        /// Prevents infinite loops when updating.
        /// </summary>
        bool internalUpdate;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ribbon"/> class.
        /// </summary>
        public Ribbon()
        {
            // Sign up for notification for changes to the toolbar so we can update our serializable string property...
            this.QuickAccessToolBarItems.CollectionChanged += QuickAccessToolBarItems_CollectionChanged;

            // Initialize the property...
            try
            {
                // Flag set so the change callback does not try to deserialize the string just
                // produced from the current items.
                this.internalUpdate = true;
                this.UpdateQuickAccessToolbarItemsSerialized();
            }
            finally
            {
                this.internalUpdate = false;
            }
        }

        /// <summary>
        /// A property that you can bind to which allows automatic updating of
        /// the quick access toolbar items.
        /// </summary>
        public static readonly DependencyProperty QuickAccessToolbarItemsSerializedProperty = DependencyProperty.Register(
            nameof(QuickAccessToolbarItemsSerialized),
            typeof(string),
            typeof(Ribbon),
            new FrameworkPropertyMetadata(
                "",
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnQuickAccessToolbarItemsSerializedChanged)
        );

        public string QuickAccessToolbarItemsSerialized
        {
            get => (string)GetValue(QuickAccessToolbarItemsSerializedProperty);
            set => SetValue(QuickAccessToolbarItemsSerializedProperty, value);
        }

        /// <summary>
        /// Notifies this class when the quick access toolbar changes.
        /// </summary>
        private void QuickAccessToolBarItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // ...and update our serializable string property if the update isn't being initiated from
            // within the OnQuickAccessToolbarItemsSerializedChanged
            // method...
            if (!this.internalUpdate)
            {
                // Items and string are kept in sync both ways; the flag breaks the loop between
                // the collection event and the property callback.
                try
                {
                    this.internalUpdate = true;
                    this.UpdateQuickAccessToolbarItemsSerialized();
                }
                finally
                {
                    this.internalUpdate = false;
                }
            }
        }

        /// <summary>
        /// Format the QuickAccessToolbarItemsSerialized property to the correct format.
        /// </summary>
        void UpdateQuickAccessToolbarItemsSerialized()
        {
            this.QuickAccessToolbarItemsSerialized = SerializeQuickAccessToolBarItems();
        }

        private static void OnQuickAccessToolbarItemsSerializedChanged(DependencyObject d,
                                                                       DependencyPropertyChangedEventArgs e)
        {
            var control = d as Ribbon;
            // Writes made by this control itself are ignored so they are not parsed back into the
            // toolbar.
            if (control.internalUpdate)
            {
                // internalUpdate is set while this control updates the property itself
                return;
            }

            // Any deserialization failure falls back to the string of the current items, so a bad
            // saved value is replaced rather than kept.
            try
            {
                control.internalUpdate = true;
                var value = (string)e.NewValue;
                // An empty or null bound value never clears the toolbar; it is overwritten with
                // the current items instead.
                if (!string.IsNullOrEmpty(value))
                {
                    control.DeserializeQuickAccessToolBarItems(value);
                }
                else
                {
                    // Ensure that string value is in sync with actual QuickAccessToolbarItems
                    control.UpdateQuickAccessToolbarItemsSerialized();
                }
            }
            catch (Exception)
            {
                // When the string does not deserialize correctly, restore it to its 
                // original value (to be in sync with actual QuickAccessToolbarItems)
                control.UpdateQuickAccessToolbarItemsSerialized();
            }
            finally
            {
                control.internalUpdate = false;
            }
        }
    }
}
