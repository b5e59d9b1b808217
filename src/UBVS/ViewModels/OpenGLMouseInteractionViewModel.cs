using System;
using MeldeRix;
using UBVS.Model;

namespace UBVS.ViewModels
{
    /// <summary>
    /// The mouse side of one viewport: what a click in the view does (its selection mode) and the
    /// options a draw or picking pass is rendered with. The selection mode lives in the viewport's
    /// data model, so the modes set here and those set on the data model are the same.
    /// </summary>
    public class OpenGLMouseInteractionViewModel : ChildViewModelBase
    {
        private bool disposed;
        private UbvsDataModel dataModel;

        public OpenGLMouseInteractionViewModel(OpenGLViewportViewModel viewport)
            : base((viewport ?? throw new ArgumentNullException(nameof(viewport))).MainViewModel)
        {
            Viewport = viewport;
        }

        public OpenGLViewportViewModel Viewport { get; }

        /// <summary>
        /// Off while there is no data model; setting it then does nothing.
        /// </summary>
        public WelrivikUbvsSelectionMode SelectionMode
        {
            get { return dataModel?.SelectionMode ?? WelrivikUbvsSelectionMode.Off; }
            set
            {
                if (dataModel != null)
                {
                    dataModel.SelectionMode = value;
                }
            }
        }

        /// <summary>
        /// A null value detaches this view from any simulation.
        /// </summary>
        public void SetDataModel(UbvsDataModel value)
        {
            if (dataModel != null)
            {
                dataModel.SelectionModeChanged -= DataModel_SelectionModeChanged;
            }
            dataModel = value;
            if (dataModel != null)
            {
                dataModel.SelectionModeChanged += DataModel_SelectionModeChanged;
            }
            OnPropertyChanged("SelectionMode");
        }

        /// <summary>
        /// Options of one pass of the viewer. A picking pass the application asked for (it carries
        /// custom picking info) identifies objects, so each object is drawn in its picking colour;
        /// the viewer's own picking passes (depth under the mouse) draw as usual.
        /// </summary>
        public static RenderingOptions GetRenderOptions(object customPickingInfo, bool picking, float dipScalingFactor)
        {
            return new RenderingOptions
            {
                IsPicking = picking,
                IdentifyObject = picking && customPickingInfo != null,
                DIPScalingFactor = dipScalingFactor,
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && dataModel != null)
                {
                    dataModel.SelectionModeChanged -= DataModel_SelectionModeChanged;
                    dataModel = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        private void DataModel_SelectionModeChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("SelectionMode");
        }
    }
}
