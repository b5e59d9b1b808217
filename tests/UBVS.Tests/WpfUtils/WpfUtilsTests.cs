using System;
using System.ComponentModel;
using System.Linq;
using ActiproSoftware.Windows.Controls.Ribbon.Customization;
using ActiproSoftware.Windows.Extensions;
using UBVS.Model;
using UBVS.WpfUtils;
using UBVS.WpfUtils.Collections;
using UBVS.WpfUtils.PropertyGrid;
using UbvsResources;
using Xunit;

namespace UBVS.Tests.WpfUtils
{
    public class WpfUtilsTests
    {
        private class ProbeViewModel : ViewModelBase
        {
            public bool Run(Action action) => ExecuteAction(action);
            public void Announce(string name) => OnPropertyChanged(name);
            public void AnnounceAll() => UpdateAllProperties();
        }

        [Fact]
        public void ViewModelBaseAnnouncesPropertiesAndKeepsFailuresFromTheCaller()
        {
            var vm = new ProbeViewModel();
            var names = new System.Collections.Generic.List<string>();
            vm.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            vm.Announce("Speed");
            vm.AnnounceAll();
            Assert.Equal(new[] { "Speed", "" }, names);

            Assert.True(vm.Run(() => { }));
            Assert.False(vm.Run(() => throw new OperationCanceledException()));
            Assert.False(vm.Run(() => throw new InvalidOperationException("reported, not thrown")));
        }

        [Fact]
        public void DelegateCommandRunsItsActionAndAsksItsCondition()
        {
            object seen = null;
            var always = new DelegateCommand(p => seen = p);
            var never = new DelegateCommand(p => { }, p => false);
            always.Execute(7);
            Assert.Equal(7, seen);
            Assert.True(always.CanExecute(null));
            Assert.False(never.CanExecute(null));

            int raised = 0;
            always.CanExecuteChanged += (s, e) => raised++;
            always.RaiseCanExecuteChanged();
            Assert.Equal(1, raised);
        }

        [Fact]
        public void UniqueObservableCollectionHoldsEachItemOnce()
        {
            var overlay = new UniqueObservableCollection<string>();
            int changes = 0;
            overlay.CollectionChanged += (s, e) => changes++;
            overlay.Add("updating");
            overlay.Add("notifier");
            overlay.Add("updating");
            overlay[1] = "updating";
            Assert.Equal(new[] { "updating", "notifier" }, overlay);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void NumericStringBindingReadsNumbersInTheTargetType()
        {
            Assert.Equal(2.5, NumericStringBinding<float>.GetValueFromText(" 2.5 "));
            Assert.Equal((double)0.1f, NumericStringBinding<float>.GetValueFromText("0.1"));
            Assert.Null(NumericStringBinding<float>.GetValueFromText("abc"));
            Assert.Null(NumericStringBinding<float>.GetValueFromText("1e40"));
            Assert.Null(NumericStringBinding<int>.GetValueFromText("1e12"));
        }

        [Fact]
        public void StreamDependingDataKeepsOneValuePerStream()
        {
            var tools = new StreamDependingData<string>(3);
            tools[0] = "T1";
            tools[2] = "T4";
            Assert.Equal(3, tools.Count);
            Assert.Equal("T1 |  | T4", tools.ToString());
        }

        [Fact]
        public void DisplayNameByResourceReadsTheResourceTable()
        {
            var attribute = new DisplayNameByResourceAttribute("ToolWindowMoveListToolNumbertPropertyGridPropertyItem_DisplayName", typeof(MainWindowXaml));
            Assert.Equal(MainWindowXaml.ToolWindowMoveListToolNumbertPropertyGridPropertyItem_DisplayName, attribute.DisplayName);
            Assert.Throws<InvalidOperationException>(() => new DisplayNameByResourceAttribute("NoSuchKey", typeof(MainWindowXaml)).DisplayName);
        }

        [Fact]
        public void ActiproCollectionExtensionsAddAndRemoveAll()
        {
            var nodes = new System.Collections.ObjectModel.ObservableCollection<int> { 1, 2 };
            nodes.AddRange(new[] { 3, 4, 5 });
            Assert.Equal(3, nodes.RemoveAll(x => x % 2 == 1));
            Assert.Equal(new[] { 2, 4 }, nodes);
        }

        [Fact]
        public void SavedQuickAccessToolBarRoundTrips()
        {
            var saved = RibbonControlPathList.FromXml(new UbvsCustomSettings().QuickAccessToolbarItems);
            Assert.Equal(new[] { "Backplot", "Verify", "MachineSimulation" }, saved.Select(p => p.Single().Id));
            Assert.Equal("RibbonQuickAccessToolBarCommonItems", saved[0].SourceLocation);
            Assert.Equal("ribbon:Button", saved[2][0].Type);

            var again = RibbonControlPathList.FromXml(saved.ToXml());
            Assert.Equal(saved.Select(p => p.Single().Label), again.Select(p => p.Single().Label));
            Assert.Throws<FormatException>(() => RibbonControlPathList.FromXml("<Other />"));
        }
    }
}
