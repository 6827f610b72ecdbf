using System;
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
            // The grandparent must be exactly BetterTabContainer, so a subclass of it fails this
            // check; the button is expected to sit one layout down, such as in a header.
            if (this.Parent != null && this.Parent.Parent != null && this.Parent.Parent.GetType() == typeof(BetterTabContainer))
                return (BetterTabContainer)this.Parent.Parent;
            // This throws from inside the Clicked handler, so a misplaced button fails when it is
            // clicked rather than when it is added.
            throw new Exception("Grandparent of a BetterTabButton must be a BetterTabs");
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
