using Shared.Ui.Attributes;

namespace Shared.Ui.Enums
{
    /// <summary>
    /// Each member's glyph comes only from its Icon attribute, which GetIconUnicode reads by
    /// reflection on the member name. Renaming a member is harmless, but a member added without the
    /// attribute yields an empty string and draws nothing. Most values are escaped code points that
    /// index into the icon font, so they only render with that font applied. Exclamation and Plus
    /// instead carry the literal characters "!" and "+", so they render as ordinary text in
    /// whatever font is active. The numeric order of members is not used by the lookup, but code
    /// that stores or compares the numbers would shift if members are inserted. Names and their
    /// summaries need not match exactly: ClipBoardCheck, ListUl and MagnifyingGlass keep their own
    /// spellings. Two members may share a glyph without any check catching it.
    /// </summary>
    public enum FontAwesomeIcon
    {
        /// <summary>
        /// ArrowDownFromBracket
        /// </summary>
        [Icon("\uE667")]
        ArrowDownFromBracket,

        /// <summary>
        /// ArrowRightFromBracket
        /// </summary>
        [Icon("\uF08B")]
        ArrowRightFromBracket,

        /// <summary>
        /// ArrowRightToBracket
        /// </summary>
        [Icon("\uF090")]
        ArrowRightToBracket,

        /// <summary>
        /// ArrowsRotate
        /// </summary>
        [Icon("\uF021")]
        ArrowsRotate,

        /// <summary>
        /// ArrowUpToBracket
        /// </summary>
        [Icon("\uE66A")]
        ArrowUpToBracket,

        /// <summary>
        /// ArrowTurnDownLeft
        /// </summary>
        [Icon("\uE2E1")]
        ArrowTurnDownLeft,

        /// <summary>
        /// Backward
        /// </summary>
        [Icon("\uF04A")]
        Backward,

        /// <summary>
        /// BackwardFast
        /// </summary>
        [Icon("\uF049")]
        BackwardFast,

        /// <summary>
        /// BackwardStep
        /// </summary>
        [Icon("\uF048")]
        BackwardStep,

        /// <summary>
        /// Ban
        /// </summary>
        [Icon("\uF05E")]
        Ban,

        /// <summary>
        /// Barcode
        /// </summary>
        [Icon("\uF02A")]
        Barcode,

        /// <summary>
        /// Box
        /// </summary>
        [Icon("\uF466")]
        Box,

        /// <summary>
        /// BoxCheck
        /// </summary>
        [Icon("\uF467")]
        BoxCheck,

        /// <summary>
        /// BoxCircleCheck
        /// </summary>
        [Icon("\uE0C4")]
        BoxCircleCheck,

        /// <summary>
        /// BoxesStacked
        /// </summary>
        [Icon("\uF468")]
        BoxesStacked,

        /// <summary>
        /// BoxOpen
        /// </summary>
        [Icon("\uF49E")]
        BoxOpen,

        /// <summary>
        /// Calendar
        /// </summary>
        [Icon("\uF133")]
        Calendar,

        /// <summary>
        /// CaretDown
        /// </summary>
        [Icon("\uF0D7")]
        CaretDown,

        /// <summary>
        /// CaretLeft
        /// </summary>
        [Icon("\uF0D9")]
        CaretLeft,

        /// <summary>
        /// CaretRight
        /// </summary>
        [Icon("\uF0DA")]
        CaretRight,

        /// <summary>
        /// CaretUp
        /// </summary>
        [Icon("\uF0D8")]
        CaretUp,

        /// <summary>
        /// ChartColumn
        /// </summary>
        [Icon("\uE0E3")]
        ChartColumn,

        /// <summary>
        /// Check
        /// </summary>
        [Icon("\uF00C")]
        Check,

        /// <summary>
        /// ChevronsDown
        /// </summary>
        [Icon("\uF322")]
        ChevronsDown,

        /// <summary>
        /// ChevronDown
        /// </summary>
        [Icon("\uF078")]
        ChevronDown,

        /// <summary>
        /// ChevronsLeft
        /// </summary>
        [Icon("\uF323")]
        ChevronsLeft,

        /// <summary>
        /// ChevronLeft
        /// </summary>
        [Icon("\uF053")]
        ChevronLeft,

        /// <summary>
        /// ChevronRight
        /// </summary>
        [Icon("\uF054")]
        ChevronRight,

        /// <summary>
        /// ChevronsRight
        /// </summary>
        [Icon("\uF324")]
        ChevronsRight,

        /// <summary>
        /// ChevronsUp
        /// </summary>
        [Icon("\uF325")]
        ChevronsUp,

        /// <summary>
        /// ChevronUp
        /// </summary>
        [Icon("\uF077")]
        ChevronUp,

        /// <summary>
        /// CircleCheck
        /// </summary>
        [Icon("\uF058")]
        CircleCheck,

        /// <summary>
        /// CircleExclamation
        /// </summary>
        [Icon("\uF06A")]
        CircleExclamation,

        /// <summary>
        /// CircleQuestion
        /// </summary>
        [Icon("\uF059")]
        CircleQuestion,

        /// <summary>
        /// CirclePause
        /// </summary>
        [Icon("\uF28B")]
        CirclePause,

        /// <summary>
        /// CirclePlay
        /// </summary>
        [Icon("\uF144")]
        CirclePlay,

        /// <summary>
        /// CircleStop
        /// </summary>
        [Icon("\uF28D")]
        CircleStop,

        /// <summary>
        /// CircleXmark
        /// </summary>
        [Icon("\uF057")]
        CircleXmark,

        /// <summary>
        /// ClipboardCheck
        /// </summary>
        [Icon("\uF46C")]
        ClipBoardCheck,

        /// <summary>
        /// Clone
        /// </summary>
        [Icon("\uF24D")]
        Clone,

        /// <summary>
        /// Copy
        /// </summary>
        [Icon("\uF0C5")]
        Copy,

        /// <summary>
        /// ConveyorBeltArm
        /// </summary>
        [Icon("\uE5F8")]
        ConveyorBeltArm,

        /// <summary>
        /// DeleteLeft
        /// </summary>
        [Icon("\uF55A")]
        DeleteLeft,

        /// <summary>
        /// DisplayChartUp
        /// </summary>
        [Icon("\uE5E3")]
        DisplayChartUp,

        /// <summary>
        /// Down
        /// </summary>
        [Icon("\uF354")]
        Down,

        /// <summary>
        /// Egg
        /// </summary>
        [Icon("\uF7FB")]
        Egg,

        /// <summary>
        /// Eraser
        /// </summary>
        [Icon("\uF12D")]
        Eraser,

        /// <summary>
        /// Eye
        /// </summary>
        [Icon("\uF06E")]
        Eye,

        /// <summary>
        /// Exclamation
        /// </summary>
        [Icon("!")]
        Exclamation,

        /// <summary>
        /// File
        /// </summary>
        [Icon("\uF15B")]
        File,

        /// <summary>
        /// FileCircleInfo
        /// </summary>
        [Icon("\uE493")]
        FileCircleInfo,

        /// <summary>
        /// FileEdit
        /// </summary>
        [Icon("\uF31C")]
        FileEdit,

        /// <summary>
        /// FilePlus
        /// </summary>
        [Icon("\uF319")]
        FilePlus,

        /// <summary>
        /// FileSpreadSheet
        /// </summary>
        [Icon("\uF65B")]
        FileSpreadSheet,

        /// <summary>
        /// FlagCheckered
        /// </summary>
        [Icon("\uF11E")]
        FlagCheckered,

        /// <summary>
        /// FloppyDisk
        /// </summary>
        [Icon("\uF0C7")]
        FloppyDisk,

        /// <summary>
        /// FolderMagnifyingGlass
        /// </summary>
        [Icon("\uE18B")]
        FolderMagnifyingGlass,

        /// <summary>
        /// FolderOpen
        /// </summary>
        [Icon("\uF07C")]
        FolderOpen,

        /// <summary>
        /// Forward
        /// </summary>
        [Icon("\uF04E")]
        Forward,

        /// <summary>
        /// ForwardFast
        /// </summary>
        [Icon("\uF050")]
        ForwardFast,

        /// <summary>
        /// ForwardStep
        /// </summary>
        [Icon("\uF051")]
        ForwardStep,

        /// <summary>
        /// FontCase
        /// </summary>
        [Icon("\uF866")]
        FontCase,

        /// <summary>
        /// Gear
        /// </summary>
        [Icon("\uF013")]
        Gear,

        /// <summary>
        /// Gears
        /// </summary>
        [Icon("\uF085")]
        Gears,

        /// <summary>
        /// GearComplexCode
        /// </summary>
        [Icon("\uE5EB")]
        GearComplexCode,

        /// <summary>
        /// GearComplex
        /// </summary>
        [Icon("\uE5E9")]
        GearComplex,

        /// <summary>
        /// GearCode
        /// </summary>
        [Icon("\uE5E8")]
        GearCode,

        /// <summary>
        /// Info
        /// </summary>
        [Icon("\uF129")]
        Info,

        /// <summary>
        /// Hand
        /// </summary>
        [Icon("\uF256")]
        Hand,

        /// <summary>
        /// LayerMinus
        /// </summary>
        [Icon("\uF5FE")]
        LayerMinus,

        /// <summary>
        /// LayerPlus
        /// </summary>
        [Icon("\uF5FF")]
        LayerPlus,

        /// <summary>
        /// List
        /// </summary>
        [Icon("\uF03A")]
        List,

        /// <summary>
        /// ListUnOrdered
        /// </summary>
        [Icon("\uF0CA")]
        ListUl,

        /// <summary>
        /// Lock
        /// </summary>
        [Icon("\uF023")]
        Lock,

        /// <summary>
        /// LockKeyhole
        /// </summary>
        [Icon("\uF30D")]
        LockKeyhole,

        /// <summary>
        /// Search
        /// </summary>
        [Icon("\uF002")]
        MagnifyingGlass,

        /// <summary>
        /// Microchip
        /// </summary>
        [Icon("\uF2DB")]
        Microchip,

        /// <summary>
        /// MemoCircleInfo
        /// </summary>
        [Icon("\uE49A")]
        MemoCircleInfo,

        /// <summary>
        /// Pause
        /// </summary>
        [Icon("\uF04C")]
        Pause,

        /// <summary>
        /// Pallet
        /// </summary>
        [Icon("\uF482")]
        Pallet,

        /// <summary>
        /// PalletBoxes
        /// </summary>
        [Icon("\uF483")]
        PalletBoxes,

        /// <summary>
        /// Paperclip
        /// </summary>
        [Icon("\uF0C6")]
        Paperclip,

        /// <summary>
        /// PenToSquare
        /// </summary>
        [Icon("\uF044")]
        PenToSquare,

        /// <summary>
        /// Play
        /// </summary>
        [Icon("\uF04B")]
        Play,

        /// <summary>
        /// PlayPause
        /// </summary>
        [Icon("\uE22F")]
        PlayPause,

        /// <summary>
        /// Plus
        /// </summary>
        [Icon("+")]
        Plus,

        /// <summary>
        /// Print
        /// </summary>
        [Icon("\uF02F")]
        Print,

        /// <summary>
        /// Rotate
        /// </summary>
        [Icon("\uF2F1")]
        Rotate,

        /// <summary>
        /// SquareInfo
        /// </summary>
        [Icon("\uF30F")]
        SquareInfo,

        /// <summary>
        /// Stop
        /// </summary>
        [Icon("\uF04D")]
        Stop,

        /// <summary>
        /// SwapArrows
        /// </summary>
        [Icon("\uE60A")]
        SwapArrows,

        /// <summary>
        /// TableList
        /// </summary>
        [Icon("\uF00B")]
        TableList,

        /// <summary>
        /// Tags
        /// </summary>
        [Icon("\uF02C")]
        Tags,

        /// <summary>
        /// Trash
        /// </summary>
        [Icon("\uF1F8")]
        Trash,

        /// <summary>
        /// TrashXmark
        /// </summary>
        [Icon("\uE2B4")]
        TrashXmark,

        /// <summary>
        /// TriangleExclamation
        /// </summary>
        [Icon("\uF071")]
        TriangleExclamation,

        /// <summary>
        /// TruckFast
        /// </summary>
        [Icon("\uF48B")]
        TruckFast,

        /// <summary>
        /// Unlock
        /// </summary>
        [Icon("\uF09C")]
        Unlock,

        /// <summary>
        /// UnlockKeyhole
        /// </summary>
        [Icon("\uF13E")]
        UnlockKeyhole,

        /// <summary>
        /// Up
        /// </summary>
        [Icon("\uF357")]
        Up,

        /// <summary>
        /// UserRobot
        /// </summary>
        [Icon("\uE04B")]
        UserRobot,

        /// <summary>
        /// Xmark
        /// </summary>
        [Icon("\uF00D")]
        Xmark,

        /// <summary>
        /// XmarkLarge
        /// </summary>
        [Icon("\uE59B")]
        XmarkLarge,

        /// <summary>
        /// WandMagicSparkles
        /// </summary>
        [Icon("\uE2CA")]
        WandMagicSparkles,

        /// <summary>
        /// WindowMinimize
        /// </summary>
        [Icon("\uF2D1")]
        WindowMinimize,
    }
}
