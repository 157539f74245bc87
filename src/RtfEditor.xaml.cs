/*
 * A WPF user control wraps a RichTextBox that shows an RTF file read-only and, when editing is
 * allowed, switches to an edit mode with a toolbar. The Title, BewerkModus and IsBewerkbaar
 * dependency properties update the UI through value-changed registrations, which are made on
 * construction and on load and dropped on unload. PageWidth uses a metadata callback instead. The
 * public OpenFile and SaveFile overloads set the shared file name and then load or save it; a file
 * or content over 10 MB is refused, and an empty document deletes the file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Resources;
using System.ComponentModel;
using System.Text;

namespace be.cyladex.rtfeditor
{
	/// <summary>
	/// Logica voor RtfEditor.xaml
	/// </summary>
	public partial class RtfEditor : UserControl, INotifyPropertyChanged
	{
		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(RtfEditor), new PropertyMetadata(""));

		/// <summary>
		/// Starts false, so when Loaded applies the callbacks the control opens in view mode with
		/// the toolbar collapsed.
		/// </summary>
		public static readonly DependencyProperty BewerkModusProperty = DependencyProperty.Register("BewerkModus", typeof(bool), typeof(RtfEditor), new PropertyMetadata(false));

		/// <summary>
		/// When false, the edit button is hidden and BewerkModusChangedCallback leaves the layout
		/// as it was.
		/// </summary>
		public static readonly DependencyProperty IsBewerkbaarProperty = DependencyProperty.Register("IsBewerkbaar", typeof(bool), typeof(RtfEditor), new PropertyMetadata(true));

		/// <summary>
		/// A metadata callback runs only on an actual change, so the default 100 is never written
		/// into the document by this control.
		/// </summary>
		public static readonly DependencyProperty PageWidthProperty = DependencyProperty.Register("PageWidth", typeof(int), typeof(RtfEditor), new PropertyMetadata(100, PageWidthChangedCallback));

		/// <summary>
		/// Raised by btnSluit_Click; the control does nothing else on close.
		/// </summary>
		public event DefaultDeletage onCloseClicked;

		public delegate void DefaultDeletage();

		/// <summary>
		/// Raised only after a file was actually loaded, not when it is missing or too big.
		/// </summary>
		public event onLoadcompleteDeletage onLoadComplete;

		public delegate void onLoadcompleteDeletage(FlowDocument fd);

		private Visibility mSaveVisible;
		
		/// <summary>
		/// The target for both loading and saving; the public overloads set it before calling the
		/// private parameterless methods.
		/// </summary>
		private string mFileName;

		public Visibility SaveVisible
		{
			get { return mSaveVisible; }
			// Notifies only on a real change, so bindings are not refreshed for an identical
			// value.
			set
			{
				if (mSaveVisible != value)
				{
					mSaveVisible = value;
					NotifyPropertyChanged("SaveVisible");
				}
			}
		}


		public RtfEditor()
		{
			InitializeComponent();
			HookupEventHandlers();
			Loaded += RtfEditor_Loaded;
			Unloaded += RtfEditor_Unloaded;
		}

		/// <summary>
		/// The value-changed registrations keep the control alive, so they are released when it is
		/// unloaded; loading makes them again and applies the values set in between.
		/// </summary>
		private void RtfEditor_Loaded(object sender, RoutedEventArgs e)
		{
			// Removing first keeps one registration per property; otherwise the constructor's and
			// this load's registrations would both fire and each callback would run twice.
			RemoveEventHandlers();
			HookupEventHandlers();
			IsBewerkbaarChangedCallback(this, e);
			BewerkModusChangedCallback(this, e);
			TitleChangedCallback(this, e);
		}

		private void RtfEditor_Unloaded(object sender, RoutedEventArgs e)
		{
			RemoveEventHandlers();
		}

		private void HookupEventHandlers()
		{
			// The same method groups are passed to RemoveValueChanged, which is what lets the
			// removal match these registrations.
			TypeDescriptor.GetProperties(this)["BewerkModus"].AddValueChanged(this, BewerkModusChangedCallback);
			TypeDescriptor.GetProperties(this)["IsBewerkbaar"].AddValueChanged(this, IsBewerkbaarChangedCallback);
			TypeDescriptor.GetProperties(this)["Title"].AddValueChanged(this, TitleChangedCallback);
		}

		private void RemoveEventHandlers()
		{
			TypeDescriptor.GetProperties(this)["Title"].RemoveValueChanged(this, TitleChangedCallback);
			TypeDescriptor.GetProperties(this)["BewerkModus"].RemoveValueChanged(this, BewerkModusChangedCallback);
			TypeDescriptor.GetProperties(this)["IsBewerkbaar"].RemoveValueChanged(this, IsBewerkbaarChangedCallback);
		}

		public string Title
		{
			get { return (string)GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

		public bool BewerkModus
		{
			get { return (bool)GetValue(BewerkModusProperty); }
			set { SetValue(BewerkModusProperty, value); }
		}

		/// <summary>
		/// Edit mode puts the RichTextBox in row 2 under the visible toolbar; view mode spans rows
		/// 1 and 2 so the text takes the collapsed toolbar's space.
		/// </summary>
		private void BewerkModusChangedCallback(object sender, EventArgs e)
		{
			if (IsBewerkbaar)
			{
				if (BewerkModus)
				{
					mainToolBar.Visibility = System.Windows.Visibility.Visible;
					mainRTB.IsReadOnly = false;
					Grid.SetRow(mainRTB, 2);
					Grid.SetRowSpan(mainRTB, 1);
					imgBewerk.Visibility = System.Windows.Visibility.Hidden;
				}
				else
				{
					mainToolBar.Visibility = System.Windows.Visibility.Collapsed;
					mainRTB.IsReadOnly = true;
					Grid.SetRow(mainRTB, 1);
					Grid.SetRowSpan(mainRTB, 2);
					imgBewerk.Visibility = System.Windows.Visibility.Visible;
				}
			}
		}

		private void TitleChangedCallback(object sender, EventArgs e)
		{
			lblTitel.Content = Title;
		}

		public bool IsBewerkbaar
		{
			get { return (bool)GetValue(IsBewerkbaarProperty); }
			set { SetValue(IsBewerkbaarProperty, value); }
		}

		private void IsBewerkbaarChangedCallback(object sender, EventArgs e)
		{
			if (IsBewerkbaar)
			{
				btnBewerkModus.Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				// Hidden rather than Collapsed keeps the button's space, so the header layout does
				// not shift.
				btnBewerkModus.Visibility = System.Windows.Visibility.Hidden;

			}
		}

		/// <summary>
		/// Writes straight into the document, so it applies even while the control is unloaded.
		/// </summary>
		private static void PageWidthChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{

			((RtfEditor)obj).mainRTB.Document.PageWidth = (int)e.NewValue;
		}

		public int PageWidth
		{
			get { return (int)GetValue(PageWidthProperty); }
			set { SetValue(PageWidthProperty, value); }
		}

		public void OpenFile(string filename)
		{
			mFileName = filename;
			OpenFile();
		}

		/// <summary>
		/// Leaves edit mode only when the save succeeded, so after a failure the user can keep
		/// editing.
		/// </summary>
		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			if (SaveFile())
			{
				BewerkModus = false;
			}
		}

		/// <summary>
		/// Failures are reported only through message boxes; on success edit mode ends as with the
		/// button.
		/// </summary>
		public void SaveFile(string filename)
		{
			mFileName = filename;
			
			if (SaveFile())
			{
				BewerkModus = false;
			}
		}

		/// <summary>
		/// Checks run in order: size of the existing file, empty document, size of the serialized
		/// content, then the write. 10485760 is 10 × 1024 × 1024 bytes.
		/// </summary>
		private bool SaveFile()
		{
			TextRange rtbDocumentContents = new TextRange(mainRTB.Document.ContentStart, mainRTB.Document.ContentEnd);
			TextPointer cStart = mainRTB.Document.ContentStart.GetNextInsertionPosition(LogicalDirection.Forward);
			TextPointer cEnd = mainRTB.Document.ContentEnd.GetNextInsertionPosition(LogicalDirection.Backward);
			// A file over 10 MB was never loaded, so the document holds only the notice: saving or
			// deleting would lose the file.
			if (File.Exists(mFileName) && new FileInfo(mFileName).Length > 10485760)
			{
				MessageBox.Show("File too big, file will not be saved", "CYLADEX");
				return false;
			}
			// Compares the first and last insertion positions of the document: when they coincide
			// there is no content to keep, so the file is deleted and the save counts as done once
			// the delete succeeds.
			if (cStart.CompareTo(cEnd) == 0)
			{
				//Empty document, just remove the file
				try
				{
					File.Delete(mFileName);
				}
				catch (Exception)
				{
					MessageBox.Show("File could not be deleted", "CYLADEX");
					return false;
				}

				return true;
			}
			if (rtbDocumentContents.CanSave(DataFormats.Rtf))
			{
				using (MemoryStream toCheck = new MemoryStream())
				{
					// Serializing to memory first means oversize content is rejected before
					// FileMode.Create truncates the existing file.
					rtbDocumentContents.Save(toCheck, DataFormats.Rtf);
					if (toCheck.Length > 10485760)
					{
						MessageBox.Show("Content to big, file will not be saved", "CYLADEX");
						return false;
					}
				}
				using (FileStream fileStream = new FileStream(mFileName, FileMode.Create))
				{
					rtbDocumentContents.Save(fileStream, DataFormats.Rtf);
				}
			}
			return true;
		}

		private void OpenFile()
		{
			// The previous file's text goes first, so it is not shown or saved under the new name.
			mainRTB.Document.Blocks.Clear();
			// A missing file leaves the cleared document empty and raises no event.
			if (File.Exists(mFileName))
			{
				FileInfo fileInfo = new FileInfo(mFileName);
				if (fileInfo.Length > 10485760)
				{
					// SaveFile's matching size check stops this notice from overwriting the large
					// file.
					mainRTB.AppendText("Extended info to big");
					return;
				}
				TextRange range = new TextRange(mainRTB.Document.ContentStart, mainRTB.Document.ContentEnd);
				// FileShare.Read lets other readers open the file while it loads.
				using (FileStream fStream = new FileStream(mFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					range.Load(fStream, DataFormats.Rtf);
				}
				if (onLoadComplete != null)
				{
					onLoadComplete(mainRTB.Document);
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
		        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		private void btnImportImage_Click(object sender, RoutedEventArgs e)
		{
			BitmapImage bitmapImage = SelectImage();
			if (bitmapImage != null)
			{
				// The clipboard is used to insert the image at the caret; any text on it is kept
				// here and put back after the paste, otherwise the clipboard is cleared.
				string strText = null;
				if (Clipboard.ContainsText())
				{
					strText = Clipboard.GetText();
				}
				Clipboard.SetImage(bitmapImage);
				mainRTB.Paste();
				if (strText == null)
				{
					Clipboard.Clear();
				}
				else
				{
					Clipboard.SetText(strText);
				}
			}
		}

		/// <summary>
		/// Returns null when the dialog is cancelled; a picture over 500 units on either side is
		/// scaled down first.
		/// </summary>
		private BitmapImage SelectImage()
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
			dialog.Filter = "Image files (*.jpg;*.jpeg;*.gif;*.png)|*.jpg;*.jpeg;*.gif;*.png";

			if (dialog.ShowDialog() == true)
			{
				BitmapImage bitmap = new BitmapImage(new Uri(dialog.FileName, UriKind.Absolute));
				if (bitmap.Width > 500 || bitmap.Height > 500)
				{
					return ScaleBitmap(bitmap);
				}
				else
				{
					return bitmap;
				}
			}
			return null;
		}

		/// <summary>
		/// Both axes use 500 divided by the larger side; for 2000×1000 the scale is 0.25, giving
		/// 500×250. The result is re-encoded as JPEG and loaded from a copied byte array, so
		/// closing memoryStream does not affect it.
		/// </summary>
		private BitmapImage ScaleBitmap(BitmapImage bitmap)
		{
			double max = 500; //max dimesion
			TransformedBitmap tb = new TransformedBitmap();
			tb.BeginInit();

			tb.Source = bitmap;
			double size = Math.Max(bitmap.Width, bitmap.Height);
			double scale = max / size;
			tb.Transform = new ScaleTransform(scale, scale);
			tb.EndInit();

			JpegBitmapEncoder encoder = new JpegBitmapEncoder();

			// begin convert process

			MemoryStream memoryStream = new MemoryStream();
			BitmapImage result = new BitmapImage();

			encoder.Frames.Add(BitmapFrame.Create(tb));
			encoder.Save(memoryStream);
			result.BeginInit();
			result.StreamSource = new MemoryStream(memoryStream.ToArray());
			result.EndInit();
			memoryStream.Close();
			return result;
		}

		private void btnBewerkModus_Click(object sender, RoutedEventArgs e)
		{
			// Toggling runs BewerkModusChangedCallback through the value-changed registration.
			BewerkModus = !BewerkModus;
		}

		private void btnSluit_Click(object sender, RoutedEventArgs e)
		{
			if (onCloseClicked != null)
			{
				onCloseClicked();
			}
		}

		/// <summary>
		/// Serializes the whole document as RTF and decodes the bytes with the system default
		/// encoding.
		/// </summary>
		public static string GetRtfStringFromRichTextBox(RichTextBox richTextBox)
		{

			TextRange r = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
			MemoryStream ms = new MemoryStream();
			r.Save(ms, DataFormats.Rtf);
			return Encoding.Default.GetString(ms.ToArray());
		}

		/// <summary>
		/// Dispatcher.Invoke blocks until the action has run on the control's UI thread.
		/// </summary>
		private void InvokeGuiThread(Action action)
		{
			Dispatcher.Invoke(action);
		}
	}
}
