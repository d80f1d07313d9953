using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalmeZa.Core;

namespace JalmeZa.Core.Calibration;

/// <summary>
/// Página «Calibración».
///
/// La placa calibra midiendo en tiempo real contra una frecuencia de referencia y por ventanas de
/// cristal (`PdV / (ventanas · 1,048576 s)`):
/// <list type="bullet">
///   <item><description>Lee mediciones y el estado desde los registros 900 en adelante.</description></item>
///   <item><description>Muestra el ppm calculado y el cruzado ventana/pulso, que sirve para
///   comprobar el programa sin la referencia.</description></item>
///   <item><description>«Escribir» aplica el ppm a vivo y «Guardar» lo pone en la EEPROM (coil 14);
///   «Borrar» lo elimina (coil 15).</description></item>
/// </list>
/// </summary>
public sealed class CalibrationPage : UserControl
{
	// Mapa de registros y coils de la placa.
	public const ushort REG_MODO = 900, REG_SEGUNDOS = 901, REG_PPM = 902, REG_ESTADO = 903,
		REG_P1 = 905, REG_P2 = 914, REG_CANT = 23;
	/// <summary>
	/// Both coils act as triggers and are only ever written as true.
	/// </summary>
	public const ushort COIL_GUARDAR = 14, COIL_BORRAR = 15;

	/// <summary>Tope de la corrección: ±30.000 ppm.</summary>
	public const int PPM_MAX = 30000;

	/// <summary>Ventana del cristal: 2^20 µs, 1,048576 s.</summary>
	public const double VENTANA_S = 1048576 / 1_000_000d;

	private const int EST_ACTIVA = 1, EST_GUARDADA = 2, EST_MODIFICADA = 4;

	/// <summary>Criterio: diferencias inferiores a 50 ppm indican que el programa va correcto.</summary>
	private const double PROGRAMA_OK_PPM = 50;

	/// <summary>Mientras el modo vivo está activo, la página lo renueva cada 60 lecturas.</summary>
	private const int RENOVAR_CADA_S = 60;

	private readonly Options _o;
	private readonly NumericUpDown _nudRef, _nudPpm;
	private readonly Button _btnEntrar, _btnReiniciar, _btnSalir;
	private readonly Button _btnPunto1, _btnPunto2, _btnEscribir, _btnGuardar, _btnBorrar;
	private readonly Label _lblEstado, _lblFirmware, _lblPpmPlaca, _lblPrograma, _lblPunto1, _lblPunto2;
	private readonly ListView _tabla;
	/// <summary>
	/// The one-second tick makes RENOVAR_CADA_S count in roughly seconds.
	/// </summary>
	private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
	private readonly Dictionary<string, ListViewItem> _filas = [];

	private Estado? _ultimo;
	private double? _ppmMedido, _ppmPunto1, _ppmPunto2, _difVentPunto2;
	/// <summary>El último ppm propuesto en el spinner; 0 es su valor inicial.</summary>
	private decimal _ppmPropuesto;
	private bool _ocupado, _firmwareOk;
	private int _segRenovar;
	/// <summary>Anchos fijos de las columnas de la tabla de mediciones.</summary>
	private const int COL_MAGNITUD = 214, COL_PICKUP = 104;
	private TabControl? _tabs;

	public sealed class Options
	{
		public Func<IModbusCommunicator?> Communicator { get; init; } = () => null;
		public Func<bool> IsOnline { get; init; } = () => false;
		public Func<int> Pickups { get; init; } = () => 1;
		public ushort MinSid { get; init; }
		/// <summary>Versión mínima ya formateada.</summary>
		public string MinVersionText { get; init; } = "";
	}

	/// <summary>
	/// Mediciones de un pickup: valores de 32 bits formados por pares de registros, palabra baja
	/// primero.
	/// </summary>
	public sealed class Lectura
	{
		/// <summary>
		/// FRec is N·1e6/Dt, so Dt counts microseconds; for example, N = 5000 and Dt = 5 000 000
		/// give 1000 Hz. FVent divides by whole windows, so PulsosV = 1 048 576 over 1 window is 1
		/// 000 000 Hz.
		/// </summary>
		public uint N, Dt, PulsosV, MHz;
		public ushort Ventanas;
		/// <summary>Frecuencia por pulsos (Hz); null si <c>N</c> o <c>dt</c> son 0.</summary>
		public double? FRec => N > 0 && Dt > 0 ? N * 1e6 / Dt : null;
		/// <summary>Frecuencia por ventanas de cristal; null hasta la primera ventana cerrada.</summary>
		public double? FVent => Ventanas > 0 ? PulsosV / (Ventanas * VENTANA_S) : null;
		/// <summary>
		/// A positive result means the board reads low. With fRef = 1000 and f = 999.9, it gives
		/// about +100.01 ppm.
		/// </summary>
		public double? Ppm(double fRef) => FRec is > 0 and var f ? (fRef / f - 1) * 1e6 : null;

		/// <summary>Error del programa: el mismo canal medido por dos métodos, sin la
		/// referencia.</summary>
		public double? DifVentPpm => FRec is > 0 and var f && FVent is var v ? (v / f - 1) * 1e6 : null;
	}

	/// <summary>Activa = registro de modo distinto de 0 · Guardada = bit1 del estado · Modificada =
	/// bit2 del estado (aplicada pero sin guardar).</summary>
	public sealed class Estado
	{
		public bool Activa, Guardada, Modificada;
		public ushort Segundos;
		/// <summary>
		/// The register is reinterpreted as signed, so 0xFFF6 reads as -10 ppm.
		/// </summary>
		public short Ppm;
		/// <summary>
		/// Two readings are always present, even when only one pickup is fitted. Recalcular indexes
		/// both.
		/// </summary>
		public Lectura[] Pickup = [new(), new()];
	}

	/// <summary>Descompone los 23 registros leídos desde <see cref="REG_MODO"/>; lanza si
	/// faltan.</summary>
	public static Estado Parse(ushort[] r)
	{
		// A short block throws rather than yielding partial readings. LeerAsync checks the length
		// first, so this only guards other callers.
		if (r is null || r.Length < REG_CANT)
		{
			throw new ArgumentException("23 registros", nameof(r));
		}

		var estado = new Estado
		{
			Activa = r[0] != 0,
			Segundos = r[1],
			Ppm = unchecked((short) r[2]),
			Guardada = (r[3] & EST_GUARDADA) != 0,
			Modificada = (r[3] & EST_MODIFICADA) != 0,
		};

		for (var i = 0; i < estado.Pickup.Length; i++)
		{
			// Each pickup block is nine registers from offset 5 (P1) or 14 (P2). P2 ends at offset
			// 22, which is why REG_CANT is 23.
			var o = (i == 0 ? REG_P1 : REG_P2) - REG_MODO;
			estado.Pickup[i] = new Lectura
			{
				N = r[o + 0] | ((uint) r[o + 1] << 16),
				Dt = r[o + 2] | ((uint) r[o + 3] << 16),
				PulsosV = r[o + 4] | ((uint) r[o + 5] << 16),
				Ventanas = r[o + 6],
				MHz = r[o + 7] | ((uint) r[o + 8] << 16),
			};
		}

		return estado;
	}

	private static string S(string key) => ChromeText.Get(key);

	private static string Fmt(double? v, string f, string unit = "")
		=> v is { } d ? d.ToString(f, CultureInfo.CurrentCulture) + unit : "—";

	internal static string Literal(string k) => k;

	public static TabPage CreateTab(Options o)
	{
		var page = new TabPage(S("Cal_Tab")) { Name = "tabPageCalibration", UseVisualStyleBackColor = true };
		var ctl = new CalibrationPage(o) { Dock = DockStyle.Fill };
		page.Controls.Add(ctl);
		page.ParentChanged += (_, _) => ctl.EngancharTabs(page);
		EvtenexTheme.StyleTree(page);
		return page;
	}

	private CalibrationPage(Options o)
	{
		_o = o;
		AutoScroll = true;
		var pad = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(14, 10, 14, 10) };
		pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

		// Intro
		pad.Controls.Add(Nota(S("Cal_Intro"), 900));

		// Paso 1: referencia y arranque
		pad.Controls.Add(Titulo(S("Cal_Step1")));
		var fila1 = Flow();
		_nudRef = new NumericUpDown
		{
			DecimalPlaces = 3, Minimum = 0.001M, Maximum = 65535, Value = 1000M / 1000,
			Increment = 1, Width = 110, TextAlign = HorizontalAlignment.Right,
		};
		_nudRef.ValueChanged += (_, _) => Recalcular();
		// Mode values written to REG_MODO: 1 enters, 2 restarts, 0 leaves. A read counts as active
		// whenever the register is nonzero.
		_btnEntrar = Boton(S("Cal_Start"), async () => await EscribirRegistroAsync(REG_MODO, 1));
		_btnReiniciar = Boton(S("Cal_Restart"), async () => await EscribirRegistroAsync(REG_MODO, 2));
		_btnSalir = Boton(S("Cal_Stop"), async () => await EscribirRegistroAsync(REG_MODO, 0));
		_lblEstado = Etiqueta("", bold: true);
		fila1.Controls.AddRange([Etiqueta(S("Cal_Reference"), false), _nudRef, Etiqueta("Hz", false), Separador(),
			_btnEntrar, _btnReiniciar, _btnSalir, Separador(), _lblEstado]);
		pad.Controls.Add(fila1);
		_lblFirmware = Nota("");
		_lblFirmware.ForeColor = Color.FromArgb(0xA8, 0x67, 0x00);
		pad.Controls.Add(_lblFirmware);

		// Pasos 2·3 en dos columnas.
		var dos = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), BackColor = Color.Transparent };
		dos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		dos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

		// …izquierda: las mediciones (dos columnas: las de siempre y las del cristal).
		_tabla = new ListView
		{
			View = View.Details, FullRowSelect = true, GridLines = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
			Height = 158, Width = COL_MAGNITUD + 2 * COL_PICKUP + 4, Scrollable = false,
			Margin = new Padding(3, 6, 12, 3),
		};
		_tabla.Columns.Add(S("Cal_ColQuantity"), COL_MAGNITUD);
		_tabla.Columns.Add(S("Cal_ColP1"), COL_PICKUP, HorizontalAlignment.Right);
		_tabla.Columns.Add(S("Cal_ColP2"), COL_PICKUP, HorizontalAlignment.Right);
		foreach (var clave in new[] { "Cal_RowFRec", "Cal_RowN", "Cal_RowDt", "Cal_RowPpm", "Cal_RowFVent", "Cal_RowPulses", "Cal_RowDifVent" })
		{
			var fila = new ListViewItem(S(clave));
			fila.SubItems.Add("—"); // P1
			fila.SubItems.Add("—"); // P2
			_filas[clave] = fila;
			_tabla.Items.Add(fila);
		}
		dos.Controls.Add(_tabla, 0, 0);

		// …derecha: los dos puntos y el ppm a escribir.
		var der = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
			WrapContents = false, Margin = new Padding(0), BackColor = Color.Transparent,
		};
		der.Controls.Add(Titulo(S("Cal_Step2")));
		var fila2 = Flow(440);
		// Only _ppmMedido is taken, so a point stays null until pickup 0 has at least 10 pulses.
		_btnPunto1 = Boton(S("Cal_TakePoint1"), () => { _ppmPunto1 = _ppmMedido; Recalcular(); return Task.CompletedTask; });
		_lblPunto1 = Etiqueta("—", false);
		// Point 2 also keeps pickup 0's window/pulse cross-check, which the program verdict
		// requires alongside the point difference.
		_btnPunto2 = Boton(S("Cal_TakePoint2"), () => { _ppmPunto2 = _ppmMedido; _difVentPunto2 = _ultimo?.Pickup[0].DifVentPpm; Recalcular(); return Task.CompletedTask; });
		_lblPunto2 = Etiqueta("—", false);
		fila2.Controls.AddRange([_btnPunto1, _lblPunto1, Separador(), _btnPunto2, _lblPunto2]);
		der.Controls.Add(fila2);
		_lblPrograma = Etiqueta("", bold: true);
		_lblPrograma.MaximumSize = new Size(440, 0);
		_lblPrograma.Margin = new Padding(3, 0, 3, 4);
		der.Controls.Add(_lblPrograma);

		der.Controls.Add(Titulo(S("Cal_Step3")));
		var fila3 = Flow(440);
		_lblPpmPlaca = Etiqueta("—", false);
		fila3.Controls.AddRange([Etiqueta(S("Cal_BoardPpm"), false), _lblPpmPlaca]);
		der.Controls.Add(fila3);
		var fila4 = Flow(440);
		_nudPpm = new NumericUpDown
		{
			Minimum = -PPM_MAX, Maximum = PPM_MAX, Width = 72,
			TextAlign = HorizontalAlignment.Right, Margin = new Padding(3, 4, 3, 3),
		};
		// A negative correction goes out as its two's-complement word; for example, -10 is written
		// as 65526. Parse reverses this.
		_btnEscribir = Boton(S("Cal_WritePpm"), async () => await EscribirRegistroAsync(REG_PPM, unchecked((ushort) (short) _nudPpm.Value)));
		_btnGuardar = Boton(S("Cal_Save"), async () => await EscribirCoilAsync(COIL_GUARDAR));
		_btnBorrar = Boton(S("Cal_Clear"), async () =>
		{
			if (MessageBox.Show(S("Cal_ClearConfirm"), S("Cal_Tab"),
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
			{
				await EscribirCoilAsync(COIL_BORRAR);
			}
		});
		fila4.Controls.AddRange([_nudPpm, _btnEscribir, _btnGuardar, _btnBorrar]);
		der.Controls.Add(fila4);
		new ToolTip().SetToolTip(_btnGuardar, S("Cal_SaveNote"));
		dos.Controls.Add(der, 1, 0);
		pad.Controls.Add(dos);
		Controls.Add(pad);

		// Ticks can arrive while a read is still awaiting. LeerAsync drops them through _ocupado.
		_timer.Tick += async (_, _) => await LeerAsync();
		Actualizar(null);
	}

	private static FlowLayoutPanel Flow(int ancho = 0) => new()
	{
		AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
		Margin = new Padding(0, 2, 0, 2), BackColor = Color.Transparent, MaximumSize = new Size(ancho, 0),
	};

	private static Label Etiqueta(string t, bool bold = false) => new()
	{
		Text = t, AutoSize = true, Margin = new Padding(3, 8, 3, 3),
		Font = bold ? new Font(DefaultFont, FontStyle.Bold) : DefaultFont,
	};

	private static Label Titulo(string t) => new()
	{
		Text = t, AutoSize = true, Margin = new Padding(3, 6, 3, 2),
		Font = new Font(DefaultFont.FontFamily, DefaultFont.Size + 1, FontStyle.Bold),
	};

	private static Label Nota(string t, int ancho = 720) => new()
	{
		Text = t, AutoSize = true, MaximumSize = new Size(ancho, 0), Margin = new Padding(3, 2, 3, 4),
		ForeColor = SystemColors.GrayText,
	};

	private static Label Separador() => new() { Text = " ", AutoSize = true, Width = 10 };

	private static Button Boton(string t, Func<Task> accion)
	{
		var b = new Button { Text = t, AutoSize = true, Margin = new Padding(3, 3, 3, 3), Padding = new Padding(6, 0, 6, 0) };
		b.Click += async (_, _) => await accion();
		return b;
	}

	private void EngancharTabs(TabPage page)
	{
		// ParentChanged can fire more than once. Subscribing only when the TabControl changes
		// avoids stacking handlers and extra reads.
		if (page.Parent is TabControl tc && !ReferenceEquals(tc, _tabs))
		{
			_tabs = tc;
			tc.SelectedIndexChanged += (_, _) => Visibilidad();
			Visibilidad();
		}
	}

	private void Visibilidad()
	{
		// The page polls only while its tab is selected. Leaving the tab stops the timer, which
		// also stops the keep-alive renewal.
		if (_tabs?.SelectedTab?.Controls.Contains(this) == true)
		{
			_timer.Start();
			_ = LeerAsync();
		}
		else
		{
			_timer.Stop();
		}
	}

	private async Task LeerAsync()
	{
		// This skips a read while another read is in flight, so register requests never overlap.
		if (_ocupado)
		{
			return;
		}

		var com = _o.Communicator();
		if (com is null || !_o.IsOnline())
		{
			Actualizar(null);
			return;
		}

		// The SID is rechecked on every read, so swapping to an older board disables the controls
		// on the next tick.
		_firmwareOk = com.GetSID() >= _o.MinSid;
		if (!_firmwareOk)
		{
			Actualizar(null);
			return;
		}

		try
		{
			// The flag is set inside try so that finally always clears it, including on the early
			// return.
			_ocupado = true;
			var r = await com.SafeMBM_ReadHoldingRegistersAsync(REG_MODO, REG_CANT);
			if (r is null || r.Length < REG_CANT)
			{
				Actualizar(null);
				return;
			}

			var estado = Parse(r);
			Actualizar(estado);

			// Mantener el modo vivo: se reescribe periódicamente mientras está activo.
			if (estado.Activa && ++_segRenovar >= RENOVAR_CADA_S)
			{
				// With a one-second tick and 60 reads, the live mode is rewritten about once a
				// minute while the board reports it active.
				_segRenovar = 0;
				await com.SafeMBM_WriteSingleRegisterAsync(REG_MODO, 1);
			}
		}
		catch (Exception)
		{
			Actualizar(null);
		}
		finally
		{
			_ocupado = false;
		}
	}

	/// <summary>Escribe y relee: la página refleja lo que la placa ha aceptado, nunca lo que el
	/// operador cree haber escrito.</summary>
	private async Task EscribirRegistroAsync(ushort reg, ushort valor)
	{
		var com = _o.Communicator();
		if (com is null || !_o.IsOnline())
		{
			return;
		}

		try
		{
			if (!await com.SafeMBM_WriteSingleRegisterAsync(reg, valor))
			{
				MessageBox.Show(S("Cal_WriteFailed"), S("Cal_Tab"), MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			if (reg == REG_MODO)
			{
				// A manual write to the mode register restarts the renewal count, so the next
				// rewrite comes a full 60 reads later.
				_segRenovar = 0;
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, S("Cal_Tab"), MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		// The page rereads even after a failed write, so it shows whatever the board actually
		// holds.
		await LeerAsync();
	}

	private async Task EscribirCoilAsync(ushort coil)
	{
		var com = _o.Communicator();
		if (com is null || !_o.IsOnline())
		{
			return;
		}

		try
		{
			if (!await com.SafeMBM_WriteSingleCoilAsync(coil, true))
			{
				MessageBox.Show(S("Cal_WriteFailed"), S("Cal_Tab"), MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, S("Cal_Tab"), MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		// The state is reread after a coil write, so Saved/Unsaved reflects the board's own status
		// bits.
		await LeerAsync();
	}

	private void Actualizar(Estado? e)
	{
		_ultimo = e;
		// Online requires both the flag and a communicator. Firmware is judged only once online,
		// so the too-old note never appears offline.
		var online = _o.IsOnline() && _o.Communicator() is not null;
		var usable = online && _firmwareOk;

		_lblFirmware.Text = online && !_firmwareOk ? string.Format(S("Cal_FirmwareTooOld"), _o.MinVersionText) : "";
		_lblFirmware.Visible = _lblFirmware.Text.Length > 0;

		foreach (var b in new[] { _btnEntrar, _btnReiniciar, _btnSalir, _btnEscribir, _btnGuardar, _btnBorrar })
		{
			b.Enabled = usable;
		}

		// Los puntos exigen modo vivo: si no, se fijarían con mediciones congeladas.
		_btnPunto1.Enabled = _btnPunto2.Enabled = usable && e?.Activa == true;
		var segundo = _o.Pickups() >= 2;
		// A width of 0 hides the P2 column without removing it, keeping the subitem indexes
		// stable.
		_tabla.Columns[2].Width = segundo ? COL_PICKUP : 0; // 0 = ocultar
		_tabla.Width = COL_MAGNITUD + (segundo ? 2 : 1) * COL_PICKUP + 4;

		if (e is null)
		{
			// When online but the firmware is too old, the status is left blank because the
			// firmware note explains it.
			_lblEstado.Text = online ? (usable ? S("Cal_NoData") : "") : S("Cal_Offline");
			_lblPpmPlaca.Text = "—";
			foreach (var f in _filas.Values)
			{
				f.SubItems[1].Text = "—";
				f.SubItems[2].Text = "—";
			}

			return;
		}

		_lblEstado.Text = e.Activa ? string.Format(S("Cal_Active"), e.Segundos) : S("Cal_Inactive");
		_lblEstado.ForeColor = e.Activa ? Color.FromArgb(0x00, 0x80, 0x5F) : SystemColors.ControlText;
		_lblPpmPlaca.Text = $"{e.Ppm:+0;-0;0} ppm · " + (e.Modificada ? S("Cal_Unsaved") : e.Guardada ? S("Cal_Saved") : S("Cal_NotCalibrated"));
		_lblPpmPlaca.ForeColor = e.Modificada ? Color.FromArgb(0xA8, 0x67, 0x00) : SystemColors.ControlText;
		Recalcular();
	}

	/// <summary>Vuelve a calcular y a pintar con el último estado y la frecuencia de referencia. Se
	/// llama también al cambiar la referencia, para que el ppm sea coherente sin esperar un ciclo.</summary>
	private void Recalcular()
	{
		var e = _ultimo;
		var fRef = (double) _nudRef.Value;

		_ppmMedido = null;
		for (var i = 0; i < 2; i++)
		{
			var lec = e?.Pickup[i];
			// N = 0 counts as no measurement at all, and every row shows a dash for that pickup.
			var hay = e is not null && lec is not null && lec.N != 0;
			var ppm = hay ? lec!.Ppm(fRef) : null;
			_filas["Cal_RowFRec"].SubItems[i + 1].Text = hay ? Fmt(lec!.FRec, lec.FRec is < 100 ? "0.000000" : "0.000", " Hz") : "—";
			_filas["Cal_RowN"].SubItems[i + 1].Text = hay ? lec!.N.ToString("N0", CultureInfo.CurrentCulture) : "—";
			_filas["Cal_RowDt"].SubItems[i + 1].Text = hay ? Fmt(lec!.Dt / 1e6, "0.000", " s") : "—";
			// Below 10 pulses, ppm shows a waiting text. Beyond ±PPM_MAX, it drops decimals and is
			// flagged out of range.
			_filas["Cal_RowPpm"].SubItems[i + 1].Text = hay
				? lec!.N >= 10
					? Fmt(ppm, ppm is { } px && Math.Abs(px) > PPM_MAX ? "+0;-0" : "+0.0;-0.0",
						ppm is { } qx && Math.Abs(qx) > PPM_MAX ? " ppm · " + S("Cal_OutOfRange") : " ppm")
					: S("Cal_Waiting")
				: "—";

			// Cristal: la tasa medida por ventanas y su error frente a la medida por pulsos.
			_filas["Cal_RowFVent"].SubItems[i + 1].Text = hay && lec!.Ventanas > 0 ? Fmt(lec.FVent, lec.FVent is < 100 ? "0.0000" : "0.000", " Hz") : "—";
			_filas["Cal_RowPulses"].SubItems[i + 1].Text = hay && lec!.Ventanas > 0 ? $"{lec.PulsosV:N0} / {lec.Ventanas}" : "—";
			// The cross-check is shown only from 2000 window pulses. Before that, having any
			// window gives the few-pulses text instead.
			_filas["Cal_RowDifVent"].SubItems[i + 1].Text = hay && lec!.PulsosV >= 2000
				? Fmt(lec.DifVentPpm, "+0;-0", " ppm" + (Math.Abs(lec.DifVentPpm ?? 0) <= PROGRAMA_OK_PPM ? " · OK" : " · !"))
				: hay && lec!.Ventanas > 0 ? S("Cal_FewPulses") : "—";

			// Only pickup 0 feeds the proposed correction and the points. Pickup 1 is display
			// only.
			if (i == 0 && hay && lec!.N >= 10)
			{
				_ppmMedido = ppm;
			}
		}

		// El ppm calculado se propone para escribir; el operador sigue pudiendo cambiarlo: solo un
		// spinner que aún muestra la última propuesta recibe la nueva.
		if (_ppmMedido is { } pm && Math.Abs(pm) <= PPM_MAX && _nudPpm.Value == _ppmPropuesto)
		{
			// Out-of-range values are not proposed because the spinner would reject a Value beyond
			// ±PPM_MAX. Rounding turns 12.5 into 12 (banker's rounding).
			_nudPpm.Value = _ppmPropuesto = (int) Math.Round(pm);
		}

		// Los puntos guardados no dependen de lo vivo: sirven también tras salir del modo.
		_lblPunto1.Text = Fmt(_ppmPunto1, "+0.0;-0.0", " ppm");
		_lblPunto2.Text = Fmt(_ppmPunto2, "+0.0;-0.0", " ppm");
		// Both points are needed. For example, +120.0 and +150.0 differ by 30, which is within 50
		// ppm.
		if (_ppmPunto1 is { } p1 && _ppmPunto2 is { } p2)
		{
			var dif = Math.Abs(p1 - p2);
			var programaOk = dif <= PROGRAMA_OK_PPM;
			// Además de la diferencia entre puntos, exige el cruce ventana/pulso del segundo punto.
			var difVentOk = _difVentPunto2 is { } dv && Math.Abs(dv) <= PROGRAMA_OK_PPM;
			// A missing point-2 cross-check is passed as NaN and fails difVentOk, so the verdict
			// asks for a check.
			_lblPrograma.Text = string.Format(programaOk && difVentOk ? S("Cal_ProgramOk") : S("Cal_ProgramCheck"), dif, _difVentPunto2 ?? double.NaN);
			_lblPrograma.ForeColor = programaOk && difVentOk ? Color.FromArgb(0x00, 0x80, 0x5F) : Color.FromArgb(0xB7, 0x1C, 0x1C);
		}
		else
		{
			_lblPrograma.Text = S("Cal_ProgramPending");
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			_timer.Dispose();
		}

		base.Dispose(disposing);
	}
}
