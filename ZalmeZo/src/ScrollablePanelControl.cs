/*
 * Scrolls an inner panel with a custom scrollbar built from plain panels, where scrollAt is the
 * thumb moving inside the scrollContainter track. Dragging the thumb, tracked across MouseDown,
 * MouseMove and MouseUp by isMouseDown and lastMouseMove, or clicking the track moves the thumb
 * between limits 2 px inside the track. Every move then calls calculateScrollPanel, which sets the
 * panel's negative Y. ShowScrollbar and HideScrollbar both return to the top and resize the panel
 * around the bar. The designer class lets controls be placed on the inner panel at design time.
 */
namespace ZalmeZo
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Windows.Forms.Design;


    [Docking(DockingBehavior.Ask), Designer(typeof(ScrollAblePanelDesigner))]
    public partial class ScrollablePanelControl : UserControl
    {
        private bool isMouseDown;
        private Point lastMouseMove;

        public ScrollablePanelControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Content visibility makes the designer serialize the panel's child controls into the
        /// host's code, rather than the property itself.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Appearance")]
        public Panel EditablePanel
        {
            get
            { return this.scrollPanel; }
        }

        /// <summary>
        /// Control.MousePosition is already in screen coordinates. Callers only subtract two
        /// results, so the offset PointToScreen adds cancels out while the control stays put.
        /// </summary>
        private Point getMousePosition()
        {
            return this.PointToScreen(Control.MousePosition);
        }

        /// <summary>
        /// Maps the thumb position to the panel's negative top offset. With the designer sizes, the
        /// track is 367 - 250 - 4 = 113 px and the travel is 580 - 394 = 186 px. A thumb 56 px
        /// below its top position (2 px inside the track) gives 49.6% and panel Y = -92.
        /// </summary>
        private void calculateScrollPanel()
        {
            float whole_y = ((this.scrollContainter.Height - this.scrollAt.Height) - 4);
            // Subtracting the 2 px inset puts the top thumb position at 0%. whole_y excludes the
            // inset at both ends, so the bottom position is 100%.
            float percentage = ((this.scrollAt.Location.Y - this.scrollContainter.Location.Y - 2) / whole_y) * 100;
            float panelMoveValue = this.scrollPanel.Height - this.Height;
            this.scrollPanel.Location = new Point(this.scrollPanel.Location.X, Convert.ToInt32(panelMoveValue / 100 * percentage) * -1);
        }

        public void HideScrollbar()
        {
            // Both this method and ShowScrollbar reset the thumb to the top, so the panel returns
            // to Y 0 before the bar's visibility changes.
            this.scrollAt.Location = new Point(this.scrollAt.Location.X, this.scrollContainter.Location.Y + 2);
            this.calculateScrollPanel();
            this.scrollContainter.Visible = false;
            this.scrollAt.Visible = false;
            this.upArrowPicture.Visible = false;
            this.downArrowPicture.Visible = false;
            this.scrollPanel.Width = this.Width;
        }

        public void ShowScrollbar()
        {
            this.scrollAt.Location = new Point(this.scrollAt.Location.X, this.scrollContainter.Location.Y + 2);
            this.calculateScrollPanel();
            this.scrollContainter.Visible = true;
            this.scrollAt.Visible = true;
            this.upArrowPicture.Visible = true;
            this.downArrowPicture.Visible = true;
            // Leaves room for the track plus a 3 px gap. With the designer width of 253, this is
            // 253 - 10 - 3 = 240.
            this.scrollPanel.Width = (this.Width - this.scrollContainter.Width) - 3;
        }

        private void scrollAt_MouseDown(object sender, MouseEventArgs e)
        {
            if (!this.isMouseDown)
            {
                this.isMouseDown = true;
                this.lastMouseMove = this.getMousePosition();
            }
        }

        private void scrollAt_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.isMouseDown)
            {
                Point location = this.getMousePosition();
                // Unchanged positions are skipped, so zero movement causes no recalculation.
                if (this.lastMouseMove != location)
                {
                    // The top limit is the track's Y plus 2. With the designer values that is 13 +
                    // 2 = 15, the thumb's designer Y.
                    if ((this.scrollAt.Location.Y + (location.Y - this.lastMouseMove.Y)) < (this.scrollContainter.Location.Y + 2))
                    {
                        this.scrollAt.Location = new Point(this.scrollAt.Location.X, this.scrollContainter.Location.Y + 2);
                    }
                    else if ((this.scrollAt.Location.Y + (location.Y - this.lastMouseMove.Y)) > ((this.scrollContainter.Height + this.scrollContainter.Location.Y) - this.scrollAt.Height) - 2)
                    {
                        // The bottom limit is 13 + 367 - 250 - 2 = 128, which gives 113 px of
                        // travel from 15.
                        this.scrollAt.Location = new Point(this.scrollAt.Location.X, (this.scrollContainter.Height + this.scrollContainter.Location.Y) - this.scrollAt.Height - 2);
                    }
                    else
                    {
                        this.scrollAt.Location = new Point(this.scrollAt.Location.X, this.scrollAt.Location.Y + (location.Y - this.lastMouseMove.Y));
                    }
                    this.calculateScrollPanel();
                }
                // This is stored even after a clamp, so further movement past a limit is measured
                // from the newest pointer position.
                this.lastMouseMove = this.getMousePosition();
            }
        }

        private void scrollAt_MouseUp(object sender, MouseEventArgs e)
        {
            if (this.isMouseDown)
            {
                // WinForms captures the mouse for the control that got MouseDown, so this release
                // arrives even when the pointer has left the thumb.
                this.isMouseDown = false;
            }
        }

        private void scrollContainter_MouseUp(object sender, MouseEventArgs e)
        {
            // A click below the thumb's centre pages down by one thumb height, otherwise up,
            // clamped to the same limits as dragging. e.Y is taken from the track's top to the
            // control's, where the thumb's position is measured.
            if ((e.Y + this.scrollContainter.Location.Y) > (this.scrollAt.Location.Y + (this.scrollAt.Height / 2)))
            {
                // For example, a thumb at 15 with height 250 pages to min(128, 265) = 128, the
                // bottom limit.
                this.scrollAt.Location = new Point(this.scrollAt.Location.X, Math.Min((this.scrollContainter.Height + this.scrollContainter.Location.Y) - this.scrollAt.Height - 2, this.scrollAt.Location.Y + this.scrollAt.Height));
            }
            else
            {
                this.scrollAt.Location = new Point(this.scrollAt.Location.X, Math.Max(this.scrollContainter.Location.Y + 2, this.scrollAt.Location.Y - this.scrollAt.Height));
            }
            this.calculateScrollPanel();
        }

        private void scrollAt_MouseLeave(object sender, EventArgs e)
        {
            this.scrollAt.BackColor = Color.FromArgb(87, 87, 87);
        }

        private void scrollAt_MouseEnter(object sender, EventArgs e)
        {
            this.scrollAt.BackColor = Color.FromArgb(245, 245, 245);
        }
    }

    internal class ScrollAblePanelDesigner : ParentControlDesigner
    {
        public override void Initialize(IComponent component)
        {
            base.Initialize(component);
            if (this.Control is ScrollablePanelControl)
            {
                // Exposes the inner panel to the designer under this name, so controls dropped at
                // design time land on it and scroll with it.
                base.EnableDesignMode((this.Control as ScrollablePanelControl).EditablePanel, "EditablePanel");
            }
        }
    }
}
