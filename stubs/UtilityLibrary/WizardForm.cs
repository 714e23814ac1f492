/*
 * Stand-in for the third-party UtilityLibrary wizard controls (no registry serves them), written
 * from frmSetupWizard's calls: shows one page at a time under a header with its Title and
 * Description, with Back, Next, Finish and Cancel buttons. Next and Back raise their event with
 * Step 1, then move that many pages (a handler that sets Step to 0 keeps the page) and raise
 * PageShown. Cancel raises Cancel, asks Yes/No when ShowCancelConfirm is set, and raises
 * WizardClosed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UtilityLibrary.Wizards
{
    public class WizardForm : UserControl
    {
        [Flags]
        public enum TWizardsButtons
        {
            wbBack = 1,
            wbCancel = 2,
            wbNext = 4
        }

        public class EventNextArgs : EventArgs
        {
            public WizardPageBase CurrentPage;
            public int Step = 1;

            public EventNextArgs(WizardPageBase currentPage)
            {
                CurrentPage = currentPage;
            }
        }

        public class EventWizardCancelArgs : EventArgs
        {
            public string Message;
            public string Title;
        }

        public delegate void WizardNextEventHandler(object sender, EventNextArgs e);
        public delegate void WizardCancelEventHandler(object sender, EventWizardCancelArgs e);

        public event WizardNextEventHandler Next;
        public event WizardNextEventHandler Back;
        public event WizardNextEventHandler Finish;
        public event WizardNextEventHandler PageShown;
        public event WizardCancelEventHandler Cancel;
        public event EventHandler WizardClosed;

        public bool ShowCancelConfirm { get; set; }
        public List<WizardPageBase> Pages { get; } = new List<WizardPageBase>();

        private readonly Label title = new Label { Dock = DockStyle.Top, Height = 22, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        private readonly Label description = new Label { Dock = DockStyle.Top, Height = 34 };
        private readonly Panel pageArea = new Panel { Dock = DockStyle.Fill };
        private readonly Button back = new Button { Name = "back", Text = "< Back" };
        private readonly Button next = new Button { Name = "next", Text = "Next >" };
        private readonly Button finish = new Button { Name = "finish", Text = "Finish" };
        private readonly Button cancel = new Button { Name = "cancel", Text = "Cancel" };
        private TWizardsButtons buttons = TWizardsButtons.wbBack | TWizardsButtons.wbCancel | TWizardsButtons.wbNext;
        private int pageIndex = -1;

        public WizardForm()
        {
            FlowLayoutPanel buttonBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            buttonBar.Controls.AddRange(new Control[] { cancel, finish, next, back });
            Panel header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.White };
            header.Controls.Add(description);
            header.Controls.Add(title);
            Controls.Add(pageArea);
            Controls.Add(buttonBar);
            Controls.Add(header);
            back.Click += (sender, e) => Move(Back, -1);
            next.Click += (sender, e) => Move(Next, 1);
            finish.Click += (sender, e) => Raise(Finish, new EventNextArgs(Pages[pageIndex]));
            cancel.Click += (sender, e) => OnCancel();
        }

        public TWizardsButtons WizardButtons
        {
            get { return buttons; }
            set { buttons = value; ShowPage(); }
        }

        /// <summary>The page shown; a value set before the pages exist waits until they do.</summary>
        public int PageIndex
        {
            get { return pageIndex; }
            set { pageIndex = value; ShowPage(); }
        }

        /// <summary>The wizard opens at its first page.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            PageIndex = 0;
        }

        private void ShowPage()
        {
            if (pageIndex < 0 || pageIndex >= Pages.Count)
                return;
            WizardPageBase page = Pages[pageIndex];
            pageArea.Controls.Clear();
            page.Dock = DockStyle.Fill;
            pageArea.Controls.Add(page);
            title.Text = page.Title;
            description.Text = page.Description;
            back.Enabled = (buttons & TWizardsButtons.wbBack) != 0 && pageIndex > 0;
            next.Enabled = (buttons & TWizardsButtons.wbNext) != 0 && !page.FinishPage && pageIndex < Pages.Count - 1;
            cancel.Enabled = (buttons & TWizardsButtons.wbCancel) != 0;
            finish.Enabled = page.FinishPage;
        }

        private void Raise(WizardNextEventHandler handler, EventNextArgs e)
        {
            if (handler != null)
                handler(this, e);
        }

        private void Move(WizardNextEventHandler handler, int direction)
        {
            EventNextArgs e = new EventNextArgs(Pages[pageIndex]);
            Raise(handler, e);
            if (e.Step == 0)
                return;
            PageIndex = pageIndex + direction * e.Step;
            Raise(PageShown, new EventNextArgs(Pages[pageIndex]));
        }

        private void OnCancel()
        {
            EventWizardCancelArgs e = new EventWizardCancelArgs();
            if (Cancel != null)
                Cancel(this, e);
            if (ShowCancelConfirm && MessageBox.Show(e.Message, e.Title, MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            if (WizardClosed != null)
                WizardClosed(this, EventArgs.Empty);
        }
    }
}
