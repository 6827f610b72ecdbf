/*
 * Builds a tab control from Xamarin.Forms layouts, where a container holds a header of buttons and
 * one tab per button. A button click walks up to its grandparent container and sets the selected
 * button there. The container turns that button's index within the header into a tab index, shows
 * only the tab at that position and raises an event when the index changes. A plain class pairs an
 * image with text.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;

namespace XamaCurvea
{
    public class BetterTabHeader : StackLayout
    {
        public BetterTabHeader()
        {
        }
    }

    public class BetterTabButton : Button
    {
        public BetterTabButton()
        {
            this.Clicked += new EventHandler(ThisTabButtonClicked);
        }

        public void ThisTabButtonClicked(object s, EventArgs e)
        {
            BetterTabContainer parentBetterTabs = validParentBetterTabs();
            if (parentBetterTabs == null) return;

            parentBetterTabs.SelectedTabButton = this;
        }

        private BetterTabContainer validParentBetterTabs() // Gets the tab container that holds this button. // throws exception if it is missing or doesn't have the right type
        {
            // The exact type is compared, so a subclass of the container in that place counts as
            // missing.
            if (this.Parent != null && this.Parent.Parent != null && this.Parent.Parent.GetType() == typeof(BetterTabContainer))
                return (BetterTabContainer)this.Parent.Parent;
            throw new Exception("Grandparent of a BetterTabButton must be a BetterTabs");
        }
    }

    /// <summary>
    /// A BetterTabHeader of BetterTabButtons, then one BetterTab per button in the same order; only
    /// the selected tab is visible.
    /// </summary>
    public class BetterTabContainer : StackLayout
    {
        public event EventHandler SelectedIndexChanged;

        private int selectedTabIndex;

        public int SelectedTabIndex
        {
            get { return selectedTabIndex; }
            set
            {
                // Visibility is reapplied before the equality check, so setting the current index
                // again still refreshes the tabs; an out-of-range value such as -1 hides all of
                // them.
                var tabs = Children.OfType<BetterTab>().ToList();
                for (int i = 0; i < tabs.Count; i++)
                    tabs[i].IsVisible = i == value;
                if (value == selectedTabIndex) return;
                selectedTabIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public BetterTabButton SelectedTabButton
        {
            // Returns null when the stored index is outside the header's children.
            get { return Header.Children.ElementAtOrDefault(selectedTabIndex) as BetterTabButton; }
            set { SelectedTabIndex = Header.Children.IndexOf(value); }
        }

        private BetterTabHeader Header => Children.OfType<BetterTabHeader>().First();

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            if (child is BetterTab tab)
                tab.IsVisible = Children.OfType<BetterTab>().ToList().IndexOf(tab) == selectedTabIndex;
        }
    }

    public class BetterTab : StackLayout
    {
        public BetterTab()
        {
        }
    }



    public class earSelItem
    {
        public ImageSource Pictogram { get; set; }
        public string Text { get; set; }
    }
}
