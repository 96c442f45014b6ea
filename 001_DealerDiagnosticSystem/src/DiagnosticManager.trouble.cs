using System;
using System.Linq;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Hierarchical representation of diagnostic images and text files from which some or all are
    /// selected using control parameters.
    /// </summary>
    public class TroubleCodeDiagnosticNode
    {
        // To make this class more generally useful, it could specify
        // the uri as an absolute uri rather than relative to some
        // associated base.  More flexibility makes writing the code
        // more complicated and we are not that concerned.  We just get
        // the files from the software package in our diagnostic laptops.

        #region Fields
        private System.Uri _textUri;
        private System.Uri _imageUri;
        private System.Uri _diagramUri;
        /// <summary>
        /// Defaults to 0 when the constructor argument is omitted. Negative values are not rejected
        /// here.
        /// </summary>
        private int _pauseSeconds;
        #endregion

        #region Properties
        /// <summary>
        /// Gets the text URI.  Requrned, although the text can be the
        /// empty string.
        /// </summary>
        public System.Uri textUri { get { return _textUri; } }
        /// <summary>
        /// Gets the image URI.  If null, there is no image.
        /// </summary>
        public System.Uri imageUri { get { return _imageUri; } }
        /// <summary>
        /// Gets the diagram URI.  If null, there is no diagram.
        /// </summary>
        public System.Uri diagramUri { get { return _diagramUri; } }
        /// <summary>
        /// Gets the number of seconds to pause before continuing
        /// after displaying a diagnostic screen.
        /// </summary>
        public int pauseSeconds { get { return _pauseSeconds; } }
        #endregion

        #region CtorMethods
        /// <summary>
        /// Initializes a new instance of the <see cref="TroubleCodeDiagnosticNode" />
        /// class. 
        /// </summary>
        /// <param name="code">The ECM code that this node diagnoses.</param>
        /// <param name="texturi">The URI of the diagnostic text block.</param>
        /// <param name="imageuri">The URI of the diagnostic image.</param>
        /// <param name="diagramuri">The URI of the diagnostic diagram.</param>
        /// <param name="pauseSeconds">After displaying the diagnostic screen, pause for this many seconds
        /// before continuing.</param>
        public TroubleCodeDiagnosticNode(string code, System.Uri texturi, System.Uri imageuri,
            System.Uri diagramuri, int pauseSeconds = 0)
        {
            // The URIs are stored as given and are not checked. The rule that the text URI is
            // required depends on callers passing a non-null one. Null image or diagram URIs mean
            // that item is absent.
            _textUri = texturi;
            _imageUri = imageuri;
            _diagramUri = diagramuri;
            _pauseSeconds = pauseSeconds;

        }
        #endregion

    }
}
