/*
 * Holds the state of one hand-drawn launcher button: its area, label, look and input flags,
 * tooltip and the action run on click.
 */
using System;
using System.Drawing;

namespace BraraTix
{
    // Boton dibujado del launcher
    internal class Btn
    {
        public Rectangle Bounds;
        public string Text;
        public bool Primary;
        public bool Enabled = true;
        public bool Visible = true;
        public bool Hover;
        public bool Down;
        public BtnKind Kind;
        public string Tip;
        public Action Click;
    }
}
