/*
 * A flat button that paints itself. The mouse handlers only set the hover and pressed flags and
 * invalidate. OnPaint reads those flags, together with Enabled, Focused and Tipo, to choose
 * colours on every repaint. The face is a capsule with a vertical gradient, a translucent
 * highlight over its upper half and a thin outline. When the button is enabled, three offset
 * translucent copies under the face form a shadow. Principal and Cerrar get a solid blue face with
 * white text; any other Tipo gets a pale face with dark text.
 */
using System.ComponentModel;

namespace CalmeVex;

/// <summary>Botón con forma de píldora, de color y con un ligero relieve.</summary>
internal sealed class BotonPildora : Button
{
	/// <summary>
	/// Hidden keeps the designer from writing Tipo into generated code, so it is set only at
	/// runtime, as Estilo.Boton does.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public TipoBoton Tipo { get; set; } = TipoBoton.Normal;

	public BotonPildora()
	{
		// With UserPaint and double buffering, OnPaint draws the whole control without flicker;
		// ResizeRedraw repaints on every size change, so the capsule follows the new size.
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
			| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		FlatStyle = FlatStyle.Flat;
		FlatAppearance.BorderSize = 0;
		Cursor = Cursors.Hand;
	}

	/// <summary>
	/// Paint state read only by OnPaint; leaving the button clears both flags, so a press dragged
	/// outside does not stay drawn darker.
	/// </summary>
	private bool _encima, _pulsado;

	protected override void OnMouseEnter(EventArgs e)
	{
		_encima = true;
		Invalidate();
		base.OnMouseEnter(e);
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		_encima = false;
		_pulsado = false;
		Invalidate();
		base.OnMouseLeave(e);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		_pulsado = true;
		Invalidate();
		base.OnMouseDown(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		_pulsado = false;
		Invalidate();
		base.OnMouseUp(e);
	}

	protected override void OnEnabledChanged(EventArgs e)
	{
		Invalidate();
		base.OnEnabledChanged(e);
	}

	protected override void OnTextChanged(EventArgs e)
	{
		Invalidate();
		base.OnTextChanged(e);
	}

	private static System.Drawing.Drawing2D.GraphicsPath Pildora(System.Drawing.RectangleF r)
	{
		// The end caps have the diameter of the smaller side, at least 2, and CloseFigure joins
		// them with straight edges; a 120×30 rectangle gets 30-pixel half-circles at x 0 and x 90.
		float r2 = Math.Max(2f, Math.Min(r.Height, r.Width));
		var p = new System.Drawing.Drawing2D.GraphicsPath();
		p.AddArc(r.X, r.Y, r2, r2, 90, 180);
		p.AddArc(r.Right - r2, r.Y, r2, r2, 270, 180);
		p.CloseFigure();
		return p;
	}

	/// <summary>
	/// Blends each channel linearly and drops alpha: t 0 gives a and t 1 gives b. Azul (29,107,255)
	/// mixed toward white at 0.14 gives (60,127,255).
	/// </summary>
	private static System.Drawing.Color Mezclar(System.Drawing.Color a, System.Drawing.Color b, float t)
		=> System.Drawing.Color.FromArgb(
			(int)(a.R + (b.R - a.R) * t),
			(int)(a.G + (b.G - a.G) * t),
			(int)(a.B + (b.B - a.B) * t));

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
		// Filling with the parent's colour paints the corners outside the capsule, so they match
		// whatever the button sits on.
		g.Clear(Parent?.BackColor ?? Estilo.Fondo);
		// Below 8 pixels there is no room for the shape, so only the background is left.
		if (Width < 8 || Height < 8) return;

		// Cara de la píldora y un poco de sombra debajo, para darle relieve.
		float sombra = Math.Max(2f, Height * 0.08f);
		// The face leaves a strip of height sombra at the bottom for the shadow; a 120×38 button
		// gets sombra 3.04 and a face of 117×32.96 at (1,1).
		var c = new System.Drawing.RectangleF(1f, 1f, Width - 3f, Height - 2f - sombra);

		Color baseC;
		// True for the two solid kinds, which use stronger shading amounts below and white text.
		bool blanco = Tipo != TipoBoton.Normal;
		(baseC, Color texto) = Tipo switch
		{
			TipoBoton.Principal => (Estilo.Azul, Color.White),
			TipoBoton.Cerrar => (Estilo.AzulOscuro, Color.White),
			_ => (Color.FromArgb(246, 250, 255), Estilo.TextoNormal),
		};

		// Disabled takes priority over pressed and hover; those two states change only the face
		// colour, not the text.
		if (!Enabled)
		{
			baseC = blanco ? Mezclar(baseC, Color.White, 0.55f) : Color.FromArgb(246, 248, 251);
			texto = blanco ? Color.White : Color.FromArgb(150, 162, 180);
		}
		else if (_pulsado) baseC = Mezclar(baseC, Color.Black, blanco ? 0.14f : 0.05f);
		else if (_encima) baseC = Mezclar(baseC, Color.White, blanco ? 0.14f : 0f);

		// The solid faces are lightened a little at the top and darkened at the bottom. The pale
		// face starts at pure white and ends a third of the way toward Estilo.Borde.
		Color alto = Mezclar(baseC, Color.White, blanco ? 0.22f : 1f);
		Color bajo = blanco ? Mezclar(baseC, Color.Black, 0.10f) : Mezclar(baseC, Estilo.Borde, 0.35f);
		Color filo = blanco ? Mezclar(baseC, Color.Black, 0.18f)
			: _encima && Enabled ? Estilo.Azul : Color.FromArgb(176, 203, 247);

		// Sombra: varias pizcas desplazadas hacia abajo, más suaves cuanto más lejos.
		if (Enabled)
		{
			// Each copy is offset down by one, two and three thirds of sombra with the same low
			// alpha, so the overlaps are darkest just under the face and fade further out.
			for (int i = 3; i >= 1; i--)
			{
				using var s = Pildora(new System.Drawing.RectangleF(c.X + 1, c.Y + sombra * i / 3, c.Width - 2, c.Height));
				using var br = new System.Drawing.SolidBrush(Color.FromArgb(blanco ? 22 : 10, blanco ? baseC : Estilo.Azul));
				g.FillPath(br, s);
			}
		}

		// The face is filled after the shadow, so it covers the copies except the strip below.
		using var path = Pildora(c);
		// The brush bounds reach one pixel beyond the face at the top and bottom, so the face
		// edges fall inside the gradient rather than on its boundary.
		using (var fondo = new System.Drawing.Drawing2D.LinearGradientBrush(
			new System.Drawing.RectangleF(c.X, c.Y - 1, c.Width, c.Height + 2), alto, bajo,
			System.Drawing.Drawing2D.LinearGradientMode.Vertical))
			g.FillPath(fondo, path);

		// Un brillo en la mitad de arriba hace que el relieve se note aunque el botón sea pequeño.
		var brillo = new System.Drawing.RectangleF(c.X + c.Height * 0.18f, c.Y + 1.5f,
			c.Width - c.Height * 0.36f, c.Height * 0.46f);
		// The highlight is inset by 18 % of the face height on each side and is 46 % of it tall,
		// about 105×15 on a 38-pixel button; when it is smaller than that, it is skipped.
		if (brillo.Width > 4 && brillo.Height > 2)
			using (var ruta = Pildora(brillo))
			using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
				new System.Drawing.RectangleF(brillo.X, brillo.Y - 1, brillo.Width, brillo.Height + 2),
				Color.FromArgb(blanco ? 95 : 200, 255, 255, 255), Color.FromArgb(0, 255, 255, 255),
				System.Drawing.Drawing2D.LinearGradientMode.Vertical))
				g.FillPath(br, ruta);

		// The outline is drawn after both fills so it stays on top of them.
		using (var pluma = new Pen(filo, 1f))
			g.DrawPath(pluma, path);

		// Text is centred in the face rather than in the whole control, so it stays clear of the
		// shadow strip; a single line is cut with an ellipsis when too long.
		TextRenderer.DrawText(g, Text, Font, System.Drawing.Rectangle.Round(c), texto,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
			| TextFormatFlags.EndEllipsis);

		// A dotted ring 3 pixels inside the face appears only when the control has focus and
		// Windows asks for focus cues.
		if (Focused && ShowFocusCues)
			using (var foco = Pildora(System.Drawing.RectangleF.Inflate(c, -3f, -3f)))
			using (var pluma = new Pen(Color.FromArgb(blanco ? 170 : 120, blanco ? Color.White : Estilo.Azul), 1f)
			{ DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
				g.DrawPath(pluma, foco);
	}
}
