/*
 * Editable data: dirty and editing flags, a change event, and saving through an XmlWriter.
 */
using System;
using System.Xml;

namespace UBVS.ViewModels
{
  public interface IEditDataViewModel
  {
    bool IsDirty { get; }
    bool IsEditingMode { get; set; }
    bool IsEditingAllowed { get; set; }
    event EventHandler DataChanged;
    void Save(XmlWriter writer);
  }
}
