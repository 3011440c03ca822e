// Stand-in for the DynamicDataDisplay chart library, which no registry here serves. It holds only
// what DralaVio calls: a plotter whose line graphs draw their points with the given pen, fitted to
// the plot area, and draw again when their data source raises DataChanged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

[assembly: XmlnsDefinition ("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]

namespace Microsoft.Research.DynamicDataDisplay
{
	/// <summary>
	/// A chart: children added to it, such as a Header, stand above the plot area; line graphs
	/// fill the plot area, with the legend at its top right.
	/// </summary>
	public class ChartPlotter : Grid
	{
		private readonly Grid plotArea = new Grid ();

		public ChartPlotter ()
		{
			RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
			RowDefinitions.Add (new RowDefinition ());
			Legend = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
			SetRow (plotArea, 1);
			SetRow (Legend, 1);
			Children.Add (plotArea);
			Children.Add (Legend);
		}

		public StackPanel Legend { get; private set; }

		public void AddLineGraph (IPointDataSource source, Pen pen, PenDescription description)
		{
			plotArea.Children.Add (new LineGraph (source, pen));
			Legend.Children.Add (new TextBlock { Text = description.Description, Foreground = pen.Brush });
		}

		/// <summary>
		/// Draws every graph again, fitted to the plot area.
		/// </summary>
		public void FitToView ()
		{
			foreach (UIElement graph in plotArea.Children) {
				graph.InvalidateVisual ();
			}
		}
	}

	/// <summary>
	/// Content shown above the plot area of a ChartPlotter.
	/// </summary>
	public class Header : ContentControl
	{
	}

	public class PenDescription
	{
		public PenDescription (string description)
		{
			Description = description;
		}

		public string Description { get; private set; }
	}

	/// <summary>
	/// A line through the points of a data source, scaled so that their range fills the element.
	/// </summary>
	internal class LineGraph : FrameworkElement
	{
		private readonly IPointDataSource source;
		private readonly Pen pen;

		public LineGraph (IPointDataSource source, Pen pen)
		{
			this.source = source;
			this.pen = pen;
			source.DataChanged += (sender, e) => InvalidateVisual ();
		}

		protected override void OnRender (DrawingContext drawingContext)
		{
			List<Point> points = source.GetPoints ().ToList ();
			if (points.Count < 2) return;

			double minX = points.Min (p => p.X);
			double minY = points.Min (p => p.Y);
			double width = points.Max (p => p.X) - minX;
			double height = points.Max (p => p.Y) - minY;
			// A flat line is drawn across the middle.
			if (width == 0) width = 1;
			if (height == 0) {
				minY -= 0.5;
				height = 1;
			}

			Func<Point, Point> toScreen = p => new Point ((p.X - minX) / width * ActualWidth,
					ActualHeight - (p.Y - minY) / height * ActualHeight);
			StreamGeometry geometry = new StreamGeometry ();
			using (StreamGeometryContext context = geometry.Open ()) {
				context.BeginFigure (toScreen (points [0]), false, false);
				context.PolyLineTo (points.Skip (1).Select (toScreen).ToList (), true, false);
			}
			drawingContext.DrawGeometry (null, pen, geometry);
		}
	}
}

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
	public interface IPointDataSource
	{
		event EventHandler DataChanged;

		IEnumerable<Point> GetPoints ();
	}

	/// <summary>
	/// Points mapped from a sequence: x and y from the mappings set, else the item's index.
	/// </summary>
	public class EnumerableDataSource<T> : IPointDataSource
	{
		private readonly IEnumerable<T> data;
		private Func<T, double> xMapping;
		private Func<T, double> yMapping;

		public EnumerableDataSource (IEnumerable<T> data)
		{
			this.data = data;
		}

		public event EventHandler DataChanged;

		public void SetXMapping (Func<T, double> mapping)
		{
			xMapping = mapping;
		}

		public void SetYMapping (Func<T, double> mapping)
		{
			yMapping = mapping;
		}

		/// <summary>
		/// Tells the graphs that the items of the sequence have changed.
		/// </summary>
		public void RaiseDataChanged ()
		{
			DataChanged?.Invoke (this, EventArgs.Empty);
		}

		public IEnumerable<Point> GetPoints ()
		{
			return data.Select ((item, index) => new Point (xMapping != null ? xMapping (item) : index,
					yMapping != null ? yMapping (item) : index));
		}
	}

	/// <summary>
	/// Points whose x comes from one source and y from the other.
	/// </summary>
	public class CompositeDataSource : IPointDataSource
	{
		private readonly IPointDataSource xSource;
		private readonly IPointDataSource ySource;

		public CompositeDataSource (IPointDataSource xSource, IPointDataSource ySource)
		{
			this.xSource = xSource;
			this.ySource = ySource;
			xSource.DataChanged += OnDataChanged;
			ySource.DataChanged += OnDataChanged;
		}

		public event EventHandler DataChanged;

		public IEnumerable<Point> GetPoints ()
		{
			return xSource.GetPoints ().Zip (ySource.GetPoints (), (x, y) => new Point (x.X, y.Y));
		}

		private void OnDataChanged (object sender, EventArgs e)
		{
			DataChanged?.Invoke (this, EventArgs.Empty);
		}
	}
}
