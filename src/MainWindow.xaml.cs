/*
 * Loads a node graph from XML and shows it in graphPresenter through the bound Nodes collection.
 * The user can pan, zoom, drag nodes, box-select nodes into a group, save the state back to XML
 * and export the view as a PNG. An XML file is either raw input data, made of node and link
 * elements, or a save state written by saveCurrentState and read by loadState. Both formats read
 * attributes by position, so the save and load code must keep the same attribute order. The mouse
 * handlers share panPoint and boxSelectPoint, where the point (0,0) means that mode is not active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Media.Animation;

using Microsoft.Win32;
using System.Windows.Threading;
using System.IO;

namespace Vis2NodeTrix
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Passed by LoadButton_Click into loadRawInputData as its two filtering switches.
		/// </summary>
		private const bool removeDoubleNodes = true;
		private const bool removeUnlinkedNodes = true;

		/// <summary>
		/// Path of the raw input file. It is set when raw data is loaded, restored from the root's
		/// first attribute by loadState and written out as the InputData attribute on save.
		/// </summary>
		private string inputDataFile;

		/// <summary>
		/// Start of a box-select in graphPresenter coordinates. While a mouse-down starts a pan
		/// instead, it is kept at (0,0).
		/// </summary>
		private Point boxSelectPoint;
		private Window boxSelectWindow;
		/// <summary>
		/// Last mouse position relative to this window while panning, or (0,0) when no pan is
		/// active.
		/// </summary>
		private Point panPoint;

		/// <summary>
		/// Binding source for the graph view, because DataContext is this window. Load and drop
		/// code replace or edit its contents in place rather than swapping the instance.
		/// </summary>
		public ObservableCollection<BaseNode> Nodes { get; set; }

		#region Init

		/// <summary>
		/// DataContext is set before InitializeComponent, so bindings declared in XAML resolve
		/// against this window from the start.
		/// </summary>
		public MainWindow()
		{
			// take care of data binding
			this.DataContext = this;

			InitializeComponent();

			// create collection for initial data
			Nodes = new ObservableCollection<BaseNode>();
			// Nodes is created after InitializeComponent, so bindings that already read null are
			// told to read it again.
			OnPropertyChanged("Nodes");

			// window is fully initialized and shown
			this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
		}

		#region Event Handlers

		// gets called when window is fully shown
		void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Runs layout and visuals on the collection as it stands when the window appears,
			// which is empty unless it was filled before Loaded.
			graphPresenter.LayoutGraph(Nodes);

			graphPresenter.UpdateVisuals();
		}

		#endregion

		#endregion

		#region Data

		/// <summary>
		/// Builds one SimpleNode per "node" element, named by its inner text, and then wires "link"
		/// elements between nodes found by name. For example, nodes A, A and B with a link A→C keep
		/// A and B when duplicates are removed, and the link is skipped because C is absent. With
		/// unlinked removal on, A and B are then dropped as well, because neither has a connection.
		/// </summary>
		private List<SimpleNode> loadRawInputData(XmlDocument doc, bool _removeDoubleNodes = true, bool _removeUnlinkedNodes = true)
		{
			//load nodes
			XmlNodeList children = doc.GetElementsByTagName("node");
			List<SimpleNode> SimpleNodes = new List<SimpleNode>();

			foreach (XmlNode child in children)
			{
				SimpleNode newn = new SimpleNode();
				newn.Name = child.InnerText;

				// Exists scans the whole list, so the first node with a given name wins and later
				// duplicates are discarded.
				if (!_removeDoubleNodes || !SimpleNodes.Exists(x => x.Name == newn.Name))
				{
					SimpleNodes.Add(newn);
				}
			}

			//load edges
			XmlNodeList edges = doc.GetElementsByTagName("link");
			foreach (XmlNode edge in edges)
			{
				// The endpoint names come from the link's first and second attributes by position;
				// the attribute names are ignored.
				SimpleNode n1 = SimpleNodes.Find(x => x.Name == edge.Attributes.Item(0).InnerText);
				SimpleNode n2 = SimpleNodes.Find(x => x.Name == edge.Attributes.Item(1).InnerText);

				if (n1 != null && n2 != null)
				{
					// A link is used only when both names match a loaded node. When duplicates are
					// kept, Find returns the first node with that name.
					n1.AddOriginalNode(n2);
				}
			}

			//remove unconnected nodes
			if (_removeUnlinkedNodes)
			{
				// Runs after all links are processed, so it drops only nodes whose Connections
				// list is still empty.
				SimpleNodes.RemoveAll(x => x.Connections.Count == 0);
			}


			return SimpleNodes;
		}

		/// <summary>
		/// Writes a NodeTrixSaveState root with groups, nodes, edges and transform sections. Each
		/// group stores its members as packednode names without positions, and each edge is emitted
		/// through setEdgeTag from the node that is its head. Numbers are written with ToString in
		/// the current culture, and loadState reads them back with double.Parse in the current
		/// culture.
		/// </summary>
		private void saveCurrentState(string _fileName)
		{
			XmlDocument outp = new XmlDocument();

			//setup savestate
			XmlElement el = outp.CreateElement("NodeTrixSaveState");
			// InputData is the root's only attribute, which lets loadState read it as Item(0).
			XmlAttribute ans = outp.CreateAttribute("InputData");
			ans.InnerText = inputDataFile;
			el.Attributes.Append(ans);

			outp.AppendChild(el);

			XmlElement groups = outp.CreateElement("groups");
			XmlElement nodes = outp.CreateElement("nodes");
			XmlElement edges = outp.CreateElement("edges");

			//write data
			foreach (var node in Nodes)
			{
				if (node is GroupNode)
				{
					/*
					 * write groups
					 */

					XmlElement gr = outp.CreateElement("group");
					// loadState reads these as Item(0) to Item(3), so the append order name,
					// title, posX, posY must not change.
					XmlAttribute grName = outp.CreateAttribute("name");
					XmlAttribute grTitle = outp.CreateAttribute("title");
					XmlAttribute grPosX = outp.CreateAttribute("posX");
					XmlAttribute grPosY = outp.CreateAttribute("posY");

					GroupNode tnode = node as GroupNode;
					grName.InnerText = tnode.Name;
					grTitle.InnerText = tnode.Title;
					grPosX.InnerText = tnode.Pos.X.ToString();
					grPosY.InnerText = tnode.Pos.Y.ToString();

					gr.Attributes.Append(grName);
					gr.Attributes.Append(grTitle);
					gr.Attributes.Append(grPosX);
					gr.Attributes.Append(grPosY);

					//add nodes in group
					foreach (SimpleNode packed in tnode.Nodes)
					{
						// Members are written only by name. On load they are matched against the
						// same name pool as the top-level nodes.
						XmlElement grPackedNode = outp.CreateElement("packednode");

						grPackedNode.InnerText = packed.Name;

						gr.AppendChild(grPackedNode);

						//add node edges
						setEdgeTag(outp, edges, packed);
					}

					groups.AppendChild(gr);
				}
				if (node is SimpleNode)
				{
					/*
					 * write nodes
					 */

					XmlElement sn = outp.CreateElement("node");
					// Order name, posX, posY matches the positional reads in loadState.
					XmlAttribute snName = outp.CreateAttribute("name");
					XmlAttribute snPosX = outp.CreateAttribute("posX");
					XmlAttribute snPosY = outp.CreateAttribute("posY");

					SimpleNode snode = node as SimpleNode;
					snName.InnerText = snode.Name;
					snPosX.InnerText = snode.Pos.X.ToString();
					snPosY.InnerText = snode.Pos.Y.ToString();

					sn.Attributes.Append(snName);
					sn.Attributes.Append(snPosX);
					sn.Attributes.Append(snPosY);

					nodes.AppendChild(sn);

					//add node edges
					setEdgeTag(outp, edges, snode);
				}
			}

			//add matrix transform
			XmlElement matrix = outp.CreateElement("transform");
			// Stores the presenter's pan as translate valX/valY and its scale as zoom value.
			// loadState reads the first element of each, by attribute position.
			XmlElement matrixTrans = outp.CreateElement("translate");
			XmlAttribute matrixTransValX = outp.CreateAttribute("valX");
			matrixTransValX.InnerText = graphPresenter.Translation.X.ToString();
			matrixTrans.Attributes.Append(matrixTransValX);
			XmlAttribute matrixTransValY = outp.CreateAttribute("valY");
			matrixTransValY.InnerText = graphPresenter.Translation.Y.ToString();
			matrixTrans.Attributes.Append(matrixTransValY);

			XmlElement matrixZoom = outp.CreateElement("zoom");
			XmlAttribute zoomValue = outp.CreateAttribute("value");
			zoomValue.InnerText = graphPresenter.Zoom.ToString();
			matrixZoom.Attributes.Append(zoomValue);

			matrix.AppendChild(matrixTrans);
			matrix.AppendChild(matrixZoom);

			//write in file
			el.AppendChild(groups);
			// The sections are appended in the order groups, nodes, edges, transform, although
			// loadState finds them by tag name.
			el.AppendChild(nodes);
			el.AppendChild(edges);
			el.AppendChild(matrix);
			outp.Save(_fileName);
		}

		/// <summary>
		/// Appends one "edge" element for each connection of n whose Head has n's name. Both
		/// endpoints of an edge hold the same connection object, so filtering on the head writes
		/// each edge once. Node1 is the head, node2 the tail, and the inner text lists the route
		/// points flat, for example (1,2),(3,4) becomes "1;2;3;4".
		/// </summary>
		private void setEdgeTag(XmlDocument doc, XmlElement edges, SimpleNode n)
		{
			foreach (var e in n.Connections)
			{
				//only keep uxv pairs

				if (e.Head.Name == n.Name)
				{
					XmlElement edge = doc.CreateElement("edge");
					XmlAttribute edge_n1 = doc.CreateAttribute("node1");
					XmlAttribute edge_n2 = doc.CreateAttribute("node2");

					edge_n1.InnerText = n.Name;
					edge_n2.InnerText = e.Tail.Name;

					// The first pair is written without a leading separator and every later pair
					// is prefixed with ";".
					string points = "";
					foreach (Point p in e.Points)
					{
						if (points == "")
						{
							points += p.X.ToString() + ";" + p.Y.ToString();
							continue;
						}

						points += ";" + p.X.ToString() + ";" + p.Y.ToString();
					}

					edge.InnerText = points;

					edge.Attributes.Append(edge_n1);
					edge.Attributes.Append(edge_n2);

					edges.AppendChild(edge);
				}
			}
		}

		/// <summary>
		/// Rebuilds the graph from a save state in a fixed order. First it creates a name pool of
		/// SimpleNodes from packednode and node elements, so edges and groups can refer to any of
		/// them. Next it attaches edges and groups, then positions the top-level nodes, and finally
		/// replaces Nodes and restores the presenter's translation and zoom.
		/// </summary>
		private void loadState(XmlDocument doc)
		{
			// Reads the root's first attribute, which saveCurrentState writes as InputData.
			inputDataFile = doc.DocumentElement.Attributes.Item(0).InnerText;


			// baseNodes is the lookup pool. groupBaseNodes and simpleBaseNodes hold only what goes
			// into Nodes.
			List<SimpleNode> baseNodes = new List<SimpleNode>();
			List<GroupNode> groupBaseNodes = new List<GroupNode>();
			List<SimpleNode> simpleBaseNodes = new List<SimpleNode>();

			//add all nodes to lookuptable:
			foreach (XmlNode gpn in doc.GetElementsByTagName("packednode"))
			{
				SimpleNode sn = new SimpleNode();
				sn.Name = gpn.InnerText;
				baseNodes.Add(sn);
			}

			foreach (XmlNode nd in doc.GetElementsByTagName("node"))
			{
				SimpleNode sn = new SimpleNode();
				sn.Name = nd.Attributes.Item(0).InnerText;
				baseNodes.Add(sn);
			}

			//setup edges
			foreach (XmlNode edge in doc.GetElementsByTagName("edge"))
			{
				GraphVizNet.VizEdge vedge = new GraphVizNet.VizEdge();
				// Endpoints are found by the node1 and node2 attributes in position order; node1
				// becomes Head, which is what setEdgeTag filters on.
				SimpleNode n1 = baseNodes.Find(x => x.Name == edge.Attributes.Item(0).InnerText);
				SimpleNode n2 = baseNodes.Find(x => x.Name == edge.Attributes.Item(1).InnerText);

				vedge.Head = n1;
				vedge.Tail = n2;

				// The flat list is read in x,y pairs, for example "1;2;3;4" gives (1,2) and (3,4).
				string[] p = edge.InnerText.Split(';');
				vedge.Points.Clear();
				for (int i = 0; i < p.Length; i += 2)
				{
					vedge.Points.Add(new Point(double.Parse(p[i]), double.Parse(p[i + 1])));
				}

				// Both endpoints get the same edge object, the shape setEdgeTag relies on when it
				// writes each edge only from its head.
				n1.Connections.Add(vedge);
				n2.Connections.Add(vedge);
			}

			//setup groups
			foreach (XmlNode el in doc.GetElementsByTagName("group"))
			{
				//add packed nodes
				GroupNode gn = new GroupNode();
				// Every child element of a group is treated as a packed node name and resolved
				// from the shared pool, so members keep the edges attached above.
				foreach (XmlNode packed in el.ChildNodes)
				{
					SimpleNode sn = baseNodes.Find(x => x.Name == packed.InnerText);
					gn.AddNode(sn);
				}

				//add other properties
				gn.Name = el.Attributes.Item(0).InnerText;
				// The group attributes are read by position: name, title, posX, posY, as
				// saveCurrentState writes them.
				gn.Title = el.Attributes.Item(1).InnerText;
				gn.Pos = new Point(double.Parse(el.Attributes.Item(2).InnerText), double.Parse(el.Attributes.Item(3).InnerText));
				groupBaseNodes.Add(gn);
			}

			//add all simple nodes
			foreach (XmlNode nd in doc.GetElementsByTagName("node"))
			{
				// Only top-level nodes get positions. Packed nodes keep whatever Pos a new
				// SimpleNode has.
				SimpleNode sn = baseNodes.Find(x => x.Name == nd.Attributes.Item(0).InnerText);
				sn.Pos = new Point(double.Parse(nd.Attributes.Item(1).InnerText), double.Parse(nd.Attributes.Item(2).InnerText));
				simpleBaseNodes.Add(sn);
			}



			//convert to binding objects
			Nodes.Clear();
			// Adds all simple nodes first and then all groups, each in document order. Clearing
			// the same ObservableCollection raises its own change events, so no OnPropertyChanged
			// call is needed.
			while (groupBaseNodes.Count > 0 || simpleBaseNodes.Count > 0)
			{
				BaseNode bn;
				if (simpleBaseNodes.Count > 0)
				{
					bn = simpleBaseNodes.First();
					simpleBaseNodes.Remove(bn as SimpleNode);
				}
				else
				{
					bn = groupBaseNodes.First();
					groupBaseNodes.Remove(bn as GroupNode);
				}

				Nodes.Add(bn);
			}

			//load matrix transform

			XmlNode matrix = doc.GetElementsByTagName("translate").Item(0);
			// Translation takes the translate element's first two attributes as X and Y, matching
			// the valX, valY order on save.
			graphPresenter.Translation = new Point(double.Parse(matrix.Attributes.Item(0).InnerText), double.Parse(matrix.Attributes.Item(1).InnerText));

			XmlNode zoom = doc.GetElementsByTagName("zoom").Item(0);
			graphPresenter.Zoom = double.Parse(zoom.Attributes.Item(0).InnerText);
		}

		#endregion

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged for the given name when any handler is attached.
		/// </summary>
		private void OnPropertyChanged(string _property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(_property));
			}
		}

		#endregion

		#region Event handlers

		private void RelayoutButton_Click(object sender, RoutedEventArgs e)
		{
			relayout();
		}

		/// <summary>
		/// Shared by the Relayout button and raw-data loading: it recomputes the layout of the
		/// current Nodes and redraws.
		/// </summary>
		private void relayout()
		{
			graphPresenter.LayoutGraph(Nodes);
			graphPresenter.UpdateVisuals();
		}

		private void SaveButton_Click(object sender, RoutedEventArgs e)
        {

            // AddExtension with DefaultExt appends ".xml" when the user types a name without an
            // extension.
            SaveFileDialog savefile = new SaveFileDialog();
            // set filters - this can be done in properties as well
            savefile.AddExtension = true;
            savefile.DefaultExt = ".xml";
            savefile.Filter = "XML File|*.xml|All Files|*.*";

            if (savefile.ShowDialog() == true)
            {

                saveCurrentState(savefile.FileName);
            }
        }

		private void LoadButton_Click(object sender, RoutedEventArgs e)
		{
			// The root element's name picks the loader: NodeTrixSaveState goes to loadState,
			// NodeTrixInputData to loadRawInputData, and any other root is ignored.
			OpenFileDialog opendlg = new OpenFileDialog();

			opendlg.Title = "Load State";
			opendlg.Filter = "XML File|*.xml|All Files|*.*";
			opendlg.ValidateNames = true;

			if (opendlg.ShowDialog() == true)
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, loading does not fetch external DTDs or entities referenced by
				// the file.
				doc.XmlResolver = null;

				try
				{
					// Only XmlException is caught and shown; it leaves the current graph
					// untouched.
					doc.Load(opendlg.FileName);
				}
				catch (XmlException ex)
				{
					MessageBox.Show(ex.Message);
					return;
				}

				if (doc.DocumentElement.Name.Equals("NodeTrixSaveState"))
				{
					//load state
					loadState(doc);
				}
				else if (doc.DocumentElement.Name.Equals("NodeTrixInputData"))
				{
					//load raw data
					List<SimpleNode> table = loadRawInputData(doc, removeDoubleNodes, removeUnlinkedNodes);
					// Remembering the raw file path lets a later save record which input the state
					// came from.
					inputDataFile = opendlg.FileName;

					Nodes.Clear();
					// Raw data has no stored view, so pan and zoom are reset to identity before
					// the new nodes are laid out.
					graphPresenter.Translation = new Point(0, 0);
					graphPresenter.Zoom = 1.0;

					//get base list
					foreach (SimpleNode baseNode in table)
					{
						Nodes.Add(baseNode);
					}

					OnPropertyChanged("Nodes");

					relayout();

					//[HACK] force resizing
					graphPresenter.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					graphPresenter.Arrange(new Rect(new Point(0, 0), graphPresenter.DesiredSize));

					// UpdateVisuals runs again after graphPresenter has been measured with
					// unlimited space and arranged at its desired size, so the visuals match the
					// size of the new layout.
					graphPresenter.UpdateVisuals();
				}
			}
		}
		#endregion

		#region Drag and drop

		/// <summary>
		/// Handles three drag payloads by format name. A "SimpleNode" or "GroupNode" presenter
		/// moves its node to the cursor, minus half of Border and the grab offset. A
		/// "GroupNodeChild" SimpleNode is taken out of its group and placed at the cursor as a
		/// top-level node in graphPresenter.Nodes.
		/// </summary>
		private void ScrollViewer_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetData("SimpleNode") is SimpleNodePresenter)
			{
				SimpleNodePresenter nodeView = e.Data.GetData("SimpleNode") as SimpleNodePresenter;

				Point dropPosition = e.GetPosition(this.graphPresenter);

				// Moves the node so the point where it was grabbed stays under the cursor. With
				// the cursor at (300, 200), Border at 100 and dragPoint at (10, 5), Pos becomes
				// (300 - 50 - 10, 200 - 50 - 5) = (240, 145).
				dropPosition = new Point(dropPosition.X - GraphPresenter.Border / 2 - nodeView.dragPoint.X, dropPosition.Y - GraphPresenter.Border / 2 - nodeView.dragPoint.Y);

				nodeView.Node.Pos = dropPosition;
			}

			if (e.Data.GetData("GroupNode") is GroupNodePresenter)
			{
				GroupNodePresenter nodeView = e.Data.GetData("GroupNode") as GroupNodePresenter;

				Point dropPosition = e.GetPosition(this.graphPresenter);

				dropPosition = new Point(dropPosition.X - GraphPresenter.Border / 2 - nodeView.dragPoint.X, dropPosition.Y - GraphPresenter.Border / 2 - nodeView.dragPoint.Y);

				nodeView.Node.Pos = dropPosition;
			}

			if (e.Data.GetDataPresent("GroupNodeChild"))
			{
				// A child has no grab offset, so its top-level position uses only the half-Border
				// shift.
				SimpleNode outNode = e.Data.GetData("GroupNodeChild") as SimpleNode;
				GroupNode parent = outNode.ParentNode;

				Point dropPosition = e.GetPosition(this.graphPresenter);

				dropPosition = new Point(dropPosition.X - GraphPresenter.Border / 2, dropPosition.Y - GraphPresenter.Border / 2);

				parent.RemoveNode(outNode);

				// A group left with one member is dissolved. For example, dragging one node out of
				// a two-node group moves the remaining node to the group's position and replaces
				// the group with it.
				if (parent.Nodes.Count == 1)
				{
					//if we have one node in the group remove group
					SimpleNode outSimpleNode = parent.Nodes.First();
					parent.RemoveNode(outSimpleNode);
					outSimpleNode.Pos = parent.Pos;

					// The survivor is added before the group is removed from graphPresenter.Nodes.
					graphPresenter.Nodes.Add(outSimpleNode);
					graphPresenter.Nodes.Remove(parent);
				}

				// add node
				graphPresenter.Nodes.Add(outNode);
				outNode.Pos = dropPosition;
				graphPresenter.UpdateVisuals();

			}
		}

		/// <summary>
		/// Applies the same position math as ScrollViewer_Drop on every drag-over event, so the
		/// dragged node follows the cursor while it moves.
		/// </summary>
		private void ScrollViewer_DragOver(object sender, DragEventArgs e)
		{
			if (e.Data.GetData("SimpleNode") is SimpleNodePresenter)
			{
				SimpleNodePresenter nodeView = e.Data.GetData("SimpleNode") as SimpleNodePresenter;

				Point dropPosition = e.GetPosition(this.graphPresenter);

				dropPosition = new Point(dropPosition.X - GraphPresenter.Border / 2 - nodeView.dragPoint.X, dropPosition.Y - GraphPresenter.Border / 2 - nodeView.dragPoint.Y);

				nodeView.Node.Pos = dropPosition;

				// Only the simple-node branch marks the event handled here; a group drag is marked
				// handled only when Effects is None.
				e.Handled = true;
			}

			if (e.Data.GetData("GroupNode") is GroupNodePresenter)
			{
				GroupNodePresenter nodeView = e.Data.GetData("GroupNode") as GroupNodePresenter;

				Point dropPosition = e.GetPosition(this.graphPresenter);

				dropPosition = new Point(dropPosition.X - GraphPresenter.Border / 2 - nodeView.dragPoint.X, dropPosition.Y - GraphPresenter.Border / 2 - nodeView.dragPoint.Y);

				nodeView.Node.Pos = dropPosition;
			}

			if (e.Effects == DragDropEffects.None)
			{
				e.Handled = true;
			}
		}

		#endregion

		#region GraphPresenter events

		// called when scrolling on visualization
		private void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			//zoom with mousecenter factor
			Point mouse = e.GetPosition(this.graphPresenter);
			// Records where the cursor point maps under the current transform, to compare with the
			// mapping after the zoom changes.
			Point before = graphPresenter.RenderTransform.Transform(mouse);


			// Each wheel step multiplies zoom by the square of (1 + Delta/2000). For example,
			// Delta 120 gives 1.06² ≈ 1.124 and Delta -120 gives 0.94² ≈ 0.884.
			double stepSize = 1 + (e.Delta / 2000.0);
			stepSize = stepSize * stepSize * graphPresenter.Zoom;
			graphPresenter.Zoom = stepSize;

			//apply center factor
			Point after = graphPresenter.RenderTransform.Transform(mouse);
			// The shift between the cursor's mapped point before and after the zoom change is
			// added to Translation, so the content under the cursor stays in place.
			Point posDiff = new Point(before.X - after.X, before.Y - after.Y);
			graphPresenter.Translation = new Point(graphPresenter.Translation.X + posDiff.X, graphPresenter.Translation.Y + posDiff.Y);

			Console.WriteLine("Difference: {0}  {1}", posDiff.X, posDiff.Y);
			e.Handled = true;
		}

		#region Pan and Box-Select

		/// <summary>
		/// Left Ctrl held starts a box-select; otherwise the press starts a pan. Each branch zeroes
		/// the other mode's point, so only one mode is active.
		/// </summary>
		private void ScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftCtrl))
			{
				//(CTRL-Pressed) Box-Select
				boxSelectPoint = e.GetPosition(this.graphPresenter);
				showBoxSelectWindow();

				panPoint = new Point(0, 0);
			}
			else
			{
				//Pan
				panPoint = e.GetPosition(this);

				boxSelectPoint = new Point(0, 0);
			}
		}

		/// <summary>
		/// Shows the selection box as a separate borderless, transparent, topmost window placed at
		/// the start point on screen. Its Left, Top and rectangle size are updated by
		/// ScrollViewer_PreviewMouseMove.
		/// </summary>
		private void showBoxSelectWindow()
		{
			boxSelectWindow = new Window();

			boxSelectWindow.WindowStyle = WindowStyle.None;
			boxSelectWindow.AllowsTransparency = true;
			boxSelectWindow.AllowDrop = false;
			boxSelectWindow.Background = Brushes.Transparent;

			boxSelectWindow.IsHitTestVisible = true;
			boxSelectWindow.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
			boxSelectWindow.Topmost = true;
			boxSelectWindow.ShowInTaskbar = false;

			// The box window can lie under the cursor, so its mouse moves are routed to the same
			// handler to keep the box growing.
			boxSelectWindow.PreviewMouseMove += new MouseEventHandler(ScrollViewer_PreviewMouseMove);

			Rectangle rect = new Rectangle();

			DoubleCollection doublecol = new DoubleCollection();
			doublecol.Add(2);
			doublecol.Add(1);

			rect.StrokeDashArray = doublecol;
			rect.Fill = new SolidColorBrush(Colors.LightBlue);
			rect.Opacity = 0.5;
			boxSelectWindow.Content = rect;

			//apply mouse position
			Point screen = this.graphPresenter.PointToScreen(boxSelectPoint);
			// boxSelectPoint is relative to graphPresenter, so it is converted to screen
			// coordinates before placing the window.
			boxSelectWindow.Left = screen.X;
			boxSelectWindow.Top = screen.Y;


			boxSelectWindow.Show();
		}

		private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			// Panning needs the left button held and both panPoint coordinates non-zero, and it
			// applies only while no box window is visible.
			if (e.LeftButton == MouseButtonState.Pressed && panPoint.X != 0 && panPoint.Y != 0)
			{
				//Pan
				if (boxSelectWindow == null || !boxSelectWindow.IsVisible)
				{
					// Each move adds the change since the last event to Translation and then moves
					// panPoint forward. For example, panPoint (100,100), mouse (110,95) and
					// Translation (0,0) give Translation (10,-5).
					Point mouse = e.GetPosition(this);
					double x = mouse.X - panPoint.X + graphPresenter.Translation.X;
					double y = mouse.Y - panPoint.Y + graphPresenter.Translation.Y;
					graphPresenter.Translation = new Point(x, y);
					panPoint = mouse;
					return;
				}
			}

			// Box-select is active while boxSelectPoint has both coordinates non-zero. Releasing
			// the button here ends it and closes the box window.
			if (boxSelectPoint.X != 0 && boxSelectPoint.Y != 0)
			{
				// Box-Select
				if (e.LeftButton == MouseButtonState.Released)
				{
					//stop box-select
					boxSelectPoint = new Point(0, 0);
					boxSelectWindow.Close();
				}

				Point mouse = e.GetPosition(this.graphPresenter);
				Point mouseS = this.graphPresenter.PointToScreen(mouse);
				Point selectS = this.graphPresenter.PointToScreen(boxSelectPoint);

				// The window's top-left is the smaller corner and its size is the absolute
				// difference, so the box can be dragged in any direction.
				boxSelectWindow.Left = Math.Min(mouseS.X, selectS.X);
				boxSelectWindow.Top = Math.Min(mouseS.Y, selectS.Y);

				(boxSelectWindow.Content as Rectangle).Width = Math.Abs(mouseS.X - selectS.X);
				(boxSelectWindow.Content as Rectangle).Height = Math.Abs(mouseS.Y - selectS.Y);
			}
		}

		private void ScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Any left-button release ends panning.
			panPoint = new Point(0, 0);

			if (boxSelectPoint != new Point(0, 0))
			{
				boxSelectWindow.Close();

				//get box-select sizes
				Point mouse = e.GetPosition(this.graphPresenter);

				Point middlePoint = new Point(0, 0);
				List<BaseNode> nodesInBox = new List<BaseNode>();

				// The box is shifted by half of Border into the coordinate space of node
				// positions, the same offset used when nodes are dropped.
				double minx = Math.Min(boxSelectPoint.X, mouse.X) - GraphPresenter.Border / 2;
				double maxx = Math.Max(boxSelectPoint.X, mouse.X) - GraphPresenter.Border / 2;
				double miny = Math.Min(boxSelectPoint.Y, mouse.Y) - GraphPresenter.Border / 2;
				double maxy = Math.Max(boxSelectPoint.Y, mouse.Y) - GraphPresenter.Border / 2;

				//get nodes in rect
				foreach (BaseNode node in this.graphPresenter.Nodes)
				{
					// A node counts only when its whole extent, Pos ± half its Size, lies inside
					// the box; partly covered nodes are skipped.
					if (node.Pos.X - node.Size.Width / 2 >= minx
						&& node.Pos.X + node.Size.Width / 2 <= maxx
						&& node.Pos.Y - node.Size.Height / 2 >= miny
						&& node.Pos.Y + node.Size.Height / 2 <= maxy
						)
					{
						//node in rect
						nodesInBox.Add(node);
						middlePoint += new Vector(node.Pos.X, node.Pos.Y);
					}
				}
				// Fewer than two enclosed nodes create no group, and the box-select is simply
				// ended.
				if (nodesInBox.Count < 2)
				{
					boxSelectPoint = new Point(0, 0);
					return;
				}

				//calc middle point
				middlePoint = new Point(middlePoint.X / nodesInBox.Count, middlePoint.Y / nodesInBox.Count);

				//create temporary matrixnode
				GroupNode matrixNode = new GroupNode();
				// The group is centred on the average of the selected positions; for example,
				// nodes at (100,100) and (200,300) give (150,200).
				matrixNode.Pos = middlePoint;

				double[] points = { middlePoint.X, middlePoint.Y };

				//translate other nodes to temporary matrixnode
				foreach (BaseNode node in nodesInBox)
				{
					// The new GroupNode is not added to any collection here. Each selected node
					// gets it, together with the centre coordinates, through OnAnimation.
					node.OnAnimation(AnimationType.TRANSLATE_TO_MATRIX, points, matrixNode);
				}

				boxSelectPoint = new Point(0, 0);
			}
		}

		#endregion

		#endregion

		#region Other

		/// <summary>
		/// Renders the visual at 96 DPI, so one device-independent unit is one pixel.
		/// </summary>
		private RenderTargetBitmap RenderVisual(Visual _visual)
		{
			// Sized to the presenter at each export, as the cropped image is.
			RenderTargetBitmap renderTarget = new RenderTargetBitmap(
				(int)graphPresenter.ActualWidth,
				(int)graphPresenter.ActualHeight,
				96, 96, PixelFormats.Default);


			renderTarget.Render(_visual);

			return renderTarget;
		}

		/// <summary>
		/// Exports the graph as an image. The pan and zoom transform is removed for the render, the
		/// PNG is re-read through System.Drawing, cropped to start just before minCoords and
		/// padded, saved, and then the old transform is restored.
		/// </summary>
		private void SaveImage_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog savefile = new SaveFileDialog();
			savefile.AddExtension = true;
			savefile.DefaultExt = ".png";
			savefile.Filter = "PNG File|*.png|All Files|*.*";

			if (savefile.ShowDialog() == true)
			{
				// reset render transformation
				Transform transform = graphPresenter.RenderTransform;
				// An empty TransformGroup acts as identity, so the export ignores the current pan
				// and zoom; UpdateLayout applies the change before rendering.
				graphPresenter.RenderTransform = new TransformGroup();
				graphPresenter.UpdateLayout();

				// render to bitmap

				RenderTargetBitmap rendered = RenderVisual(graphPresenter);

				// save to png
				PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
				pngEncoder.Frames.Add(
					BitmapFrame.Create(rendered));

				// The encoded PNG is kept in memory and rewound to position 0, so System.Drawing
				// can read it from the start.
				MemoryStream stream = new MemoryStream();
				pngEncoder.Save(stream);
				pngEncoder = null;

				stream.Flush();
				stream.Position = 0;

				// The image reads from the stream for as long as it lives, so the stream is closed
				// after it.
				System.Drawing.Image img = System.Drawing.Image.FromStream(stream);

				// The crop starts one pixel before minCoords and is clamped at 0, so it never
				// reads outside the image.
				int x0 = (int)Math.Max(0, graphPresenter.minCoords.X - 1);
				int y0= (int)Math.Max(0, graphPresenter.minCoords.Y - 1);

				//change limits
				System.Drawing.Bitmap limg = new System.Drawing.Bitmap((int)graphPresenter.ActualWidth - x0 + 50, (int)graphPresenter.ActualHeight - y0 + 50);
				// The cropped region is drawn at (50,50), leaving a 50-pixel margin on the top and
				// left. For example, a width of 800 with minCoords.X 120 gives x0 119, a
				// 731-pixel-wide bitmap, and source columns 119..799 drawn at 50..730.
				using (var gr = System.Drawing.Graphics.FromImage(limg))
				{
					gr.DrawImage(img, 50, 50, new System.Drawing.Rectangle(x0, y0, img.Width - x0, img.Height - y0), System.Drawing.GraphicsUnit.Pixel);
					gr.Flush();
				}

				limg.Save(savefile.FileName);
				img.Dispose();
				stream.Close();
				stream.Dispose();
				stream = null;
				limg.Dispose();
				img = null;
				limg = null;

				// restore old render transformation
				graphPresenter.RenderTransform = transform;
				// The saved transform object is put back and laid out again, so the view returns
				// to its pan and zoom.
				graphPresenter.UpdateLayout();

				// cleanup
				rendered.Clear();
				rendered = null;

				// Forces collection and finalizers to run after the bitmaps and stream are
				// released.
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
				System.GC.Collect();
			}
		}

		private void ExitButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void AboutButton_Click(object sender, RoutedEventArgs e)
		{
			MessageBox.Show(
				"Vis2NodeTrix\n" + "\n" +
				"Authors:\nJordan Miller\nTaylor Brooks\n"
			);
		}
		#endregion

	}
}
