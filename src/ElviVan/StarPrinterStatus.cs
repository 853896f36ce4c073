/*
 * Holds one snapshot of a printer's reported state as settable flags, byte codes and the raw
 * status bytes. Nothing here parses, validates or derives values; each property returns exactly
 * what the filler last assigned. In PrinterPort, GetParsedStatus and the checked-block methods
 * return instances of this class from StarPortInterop.
 */
namespace MivaDex.ElviVan {
    public class StarPrinterStatus {
        /// <summary>
        /// Sets nothing, so a new instance reports every flag as false, every byte code as 0 and
        /// RawStatus as null until a filler assigns them.
        /// </summary>
        public StarPrinterStatus() { }

        /// <summary>
        /// Each flag below is a plain field behind a pass-through property. Setting one never
        /// changes another, so contradictory combinations are not prevented and readers must decide
        /// which flag takes priority.
        /// </summary>
        private bool coverOpen;
        public bool CoverOpen {
            get { return this.coverOpen; }
            set { this.coverOpen = value; }
        }

        /// <summary>
        /// Stored separately from the online check in PrinterPort: GetOnlineStatus asks the native
        /// handle directly and never reads this flag.
        /// </summary>
        private bool offline;
        public bool Offline {
            get { return this.offline; }
            set { this.offline = value; }
        }

        private bool compulsionSwitch;
        public bool CompulsionSwitch {
            get { return this.compulsionSwitch; }
            set { this.compulsionSwitch = value; }
        }

        private bool overTemp;
        public bool OverTemp {
            get { return this.overTemp; }
            set { this.overTemp = value; }
        }

        /// <summary>
        /// This flag sits alongside the more specific error flags below and is not derived from
        /// them, so any mix of them can be set together.
        /// </summary>
        private bool unrecoverableError;
        public bool UnrecoverableError {
            get { return this.unrecoverableError; }
            set { this.unrecoverableError = value; }
        }

        private bool cutterError;
        public bool CutterError {
            get { return this.cutterError; }
            set { this.cutterError = value; }
        }

        private bool mechanicalError;
        public bool MechanicalError {
            get { return this.mechanicalError; }
            set { this.mechanicalError = value; }
        }

        private bool headThermistorError;
        public bool HeadThermistorError {
            get { return this.headThermistorError; }
            set { this.headThermistorError = value; }
        }

        private bool receiveBufferOverflow;
        public bool ReceiveBufferOverflow {
            get { return this.receiveBufferOverflow; }
            set { this.receiveBufferOverflow = value; }
        }

        private bool pageModeCommandError;
        public bool PageModeCommandError {
            get { return this.pageModeCommandError; }
            set { this.pageModeCommandError = value; }
        }

        private bool paperDetectionError;
        public bool PaperDetectionError {
            get { return this.paperDetectionError; }
            set { this.paperDetectionError = value; }
        }

        private bool blackMarkError;
        public bool BlackMarkError {
            get { return this.blackMarkError; }
            set { this.blackMarkError = value; }
        }

        private bool jamError;
        public bool JamError {
            get { return this.jamError; }
            set { this.jamError = value; }
        }

        private bool presenterPaperJamError;
        public bool PresenterPaperJamError {
            get { return this.presenterPaperJamError; }
            set { this.presenterPaperJamError = value; }
        }

        private bool headUpError;
        public bool HeadUpError {
            get { return this.headUpError; }
            set { this.headUpError = value; }
        }

        private bool voltageError;
        public bool VoltageError {
            get { return this.voltageError; }
            set { this.voltageError = value; }
        }

        private bool receiptBlackMarkDetection;
        public bool ReceiptBlackMarkDetection {
            get { return this.receiptBlackMarkDetection; }
            set { this.receiptBlackMarkDetection = value; }
        }

        private bool rollPositionError;
        public bool RollPositionError {
            get { return this.rollPositionError; }
            set { this.rollPositionError = value; }
        }

        /// <summary>
        /// Empty and the two near-empty flags are stored separately. All three can be true at once,
        /// and a reader that shows one paper level must choose an order itself.
        /// </summary>
        private bool receiptPaperEmpty;
        public bool ReceiptPaperEmpty {
            get { return this.receiptPaperEmpty; }
            set { this.receiptPaperEmpty = value; }
        }

        private bool receiptPaperNearEmptyInner;
        public bool ReceiptPaperNearEmptyInner {
            get { return this.receiptPaperNearEmptyInner; }
            set { this.receiptPaperNearEmptyInner = value; }
        }

        private bool receiptPaperNearEmptyOuter;
        public bool ReceiptPaperNearEmptyOuter {
            get { return this.receiptPaperNearEmptyOuter; }
            set { this.receiptPaperNearEmptyOuter = value; }
        }

        private bool paperPresent;
        public bool PaperPresent {
            get { return this.paperPresent; }
            set { this.paperPresent = value; }
        }

        private bool presenterPaperPresent;
        public bool PresenterPaperPresent {
            get { return this.presenterPaperPresent; }
            set { this.presenterPaperPresent = value; }
        }

        private bool peelerPaperPresent;
        public bool PeelerPaperPresent {
            get { return this.peelerPaperPresent; }
            set { this.peelerPaperPresent = value; }
        }

        private bool stackerFull;
        public bool StackerFull {
            get { return this.stackerFull; }
            set { this.stackerFull = value; }
        }

        /// <summary>
        /// This flag and the next two are separate booleans with no relation enforced between them.
        /// </summary>
        private bool slipTOF;
        public bool SlipTOF {
            get { return this.slipTOF; }
            set { this.slipTOF = value; }
        }

        private bool slipBOF;
        public bool SlipBOF {
            get { return this.slipBOF; }
            set { this.slipBOF = value; }
        }

        private bool slipCOF;
        public bool SlipCOF {
            get { return slipCOF; }
            set { slipCOF = value; }
        }

        private bool validationPaperPresent;
        public bool ValidationPaperPresent {
            get { return validationPaperPresent; }
            set { validationPaperPresent = value; }
        }

        private bool slipPaperPresent;
        public bool SlipPaperPresent {
            get { return slipPaperPresent; }
            set { slipPaperPresent = value; }
        }

        /// <summary>
        /// Availability and the counter below are separate. The counter keeps whatever value was
        /// assigned even when this flag is false.
        /// </summary>
        private bool etbAvailable;
        public bool ETBAvailable {
            get { return etbAvailable; }
            set { etbAvailable = value; }
        }

        /// <summary>
        /// A byte, so it holds only 0 to 255. Any meaning of its values comes from the code that
        /// fills it, not from this class.
        /// </summary>
        private byte etbCounter;
        public byte ETBCounter {
            get { return etbCounter; }
            set { etbCounter = value; }
        }

        /// <summary>
        /// Raw byte code stored as given. The values are not defined or checked here, so compare
        /// against the producer's codes rather than assuming a range.
        /// </summary>
        private byte presenterState;
        public byte PresenterState {
            get { return presenterState; }
            set { presenterState = value; }
        }

        /// <summary>
        /// Byte code for the interface, stored without interpretation; 0 is also the default before
        /// any assignment, so it cannot be told apart from an unset value.
        /// </summary>
        private byte connectedInterface;
        public byte ConnectedInterface {
            get { return connectedInterface; }
            set { connectedInterface = value; }
        }

        /// <summary>
        /// The opened-method code and the open/close signal below are stored independently for each
        /// drawer. This class does not map the signal to an open or closed state.
        /// </summary>
        private byte drawer1OpenedMethod;
        public byte Drawer1OpenedMethod {
            get { return drawer1OpenedMethod; }
            set { drawer1OpenedMethod = value; }
        }

        private bool drawer1OpenCloseSignal;
        public bool Drawer1OpenCloseSignal {
            get { return drawer1OpenCloseSignal; }
            set { drawer1OpenCloseSignal = value; }
        }

        private byte drawer2OpenedMethod;
        public byte Drawer2OpenedMethod {
            get { return drawer2OpenedMethod; }
            set { drawer2OpenedMethod = value; }
        }

        private bool drawer2OpenCloseSignal;
        public bool Drawer2OpenCloseSignal {
            get { return drawer2OpenCloseSignal; }
            set { drawer2OpenCloseSignal = value; }
        }

        /// <summary>
        /// Connection flags for the two external devices are plain booleans, set only by whoever
        /// fills the status.
        /// </summary>
        private bool externalDevice1Connected;
        public bool ExternalDevice1Connected {
            get { return externalDevice1Connected; }
            set { externalDevice1Connected = value; }
        }

        private bool externalDevice2Connected;
        public bool ExternalDevice2Connected {
            get { return externalDevice2Connected; }
            set { externalDevice2Connected = value; }
        }

        /// <summary>
        /// Notification flags are stored as given, and nothing here clears them after they are
        /// read.
        /// </summary>
        private bool partsReplacementNotification;
        public bool PartsReplacementNotification {
            get { return partsReplacementNotification; }
            set { partsReplacementNotification = value; }
        }

        private bool cleaningNotification;
        public bool CleaningNotification {
            get { return cleaningNotification; }
            set { cleaningNotification = value; }
        }

        /// <summary>
        /// Byte width value in whatever unit the filler uses, from 0 to 255. A value of 0 is also
        /// what an unfilled instance reports.
        /// </summary>
        private byte detectedPaperWidth;
        public byte DetectedPaperWidth {
            get { return detectedPaperWidth; }
            set { detectedPaperWidth = value; }
        }

        /// <summary>
        /// The setter stores and the getter returns the same array reference, so changes a caller
        /// makes to that array afterwards show through here. May be null.
        /// </summary>
        private byte[] rawStatus;
        public byte[] RawStatus {
            get { return rawStatus; }
            set { rawStatus = value; }
        }
    }
}
