/*
 * Lists the numeric codes for application-level methods and for FLIM analysis methods as two
 * protobuf-mapped enums. Each member carries an OriginalName attribute holding the schema's
 * upper-case name, which Google.Protobuf uses for JSON text and reflection, while the binary wire
 * form carries only the number. OneMethod uses 0 through 12 and FlimMethod uses 0 and 100 through
 * 172 with no gaps, so apart from the shared 0 the two named ranges never overlap. Renaming a C#
 * member is harmless while its attribute stays, but changing a number or an attribute string
 * changes what is sent or parsed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Dravario.Proto.OneV1;

/// One application method codes.
public enum OneMethod
{
    /// <summary>
    /// Zero marks an unset method field in proto3, so a message that never set its method reads as
    /// Unspecified rather than as Info.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_UNSPECIFIED")]
    Unspecified = 0,
    /// <summary>
    /// Codes 1 through 12 follow in declaration order, and reusing a number for a different member
    /// would make codes from older senders decode as the new method.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_INFO")]
    Info = 1,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_LIST_DOCUMENTS")]
    ListDocuments = 2,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_OPEN")]
    Open = 3,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_NEW")]
    New = 4,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_SAVE")]
    Save = 5,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_SAVE_AS")]
    SaveAs = 6,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_CLOSE")]
    Close = 7,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_SETTLE")]
    Settle = 8,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_GET_SETTINGS")]
    GetSettings = 9,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_SET_THEME")]
    SetTheme = 10,
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_SET_REMOTE_ACCESS")]
    SetRemoteAccess = 11,
    /// <summary>
    /// SetHeldMemory closes the range at 12; a received number above that still fits in the C# enum
    /// type but matches no named member.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("ONE_METHOD_SET_HELD_MEMORY")]
    SetHeldMemory = 12,
}

/// FLIM analysis method codes.
public enum FlimMethod
{
    /// <summary>
    /// FlimMethod also keeps 0 for an unset field, then jumps to 100, so 1 to 99 name nothing in
    /// this enum.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_UNSPECIFIED")]
    Unspecified = 0,
    /// <summary>
    /// From GetRecord at 100 each member is one higher than the last, so a member's code is 100
    /// plus its position after Unspecified minus one: SetMode, the eighth, is 100 + 8 - 1 = 107.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_GET_RECORD")]
    GetRecord = 100,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_GET_STATE")]
    GetState = 101,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_PIXEL_SIZE")]
    SetPixelSize = 102,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_STEP_PIXEL_SIZE")]
    StepPixelSize = 103,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_TDC_CHANNEL")]
    SetTdcChannel = 104,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_PREVIEW_WINDOW")]
    SetPreviewWindow = 105,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_ESTIMATOR")]
    SetEstimator = 106,
    /// <summary>
    /// SetMode is method code 107; the FlimMode values 0 to 4 form a separate enum and share no
    /// numbers with this enum's named range above 0.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_MODE")]
    SetMode = 107,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_PHOTON_WINDOW")]
    SetPhotonWindow = 108,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_LIFETIME_WINDOW")]
    SetLifetimeWindow = 109,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_GAMMA")]
    SetGamma = 110,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_LOG")]
    SetLog = 111,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_ORIENTATION")]
    SetOrientation = 112,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_ROTATE_ORIENTATION")]
    RotateOrientation = 113,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_MIRROR_ORIENTATION")]
    MirrorOrientation = 114,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_BACKGROUND_SPAN")]
    SetBackgroundSpan = 115,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_TAIL_SPAN")]
    SetTailSpan = 116,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_WINDOW")]
    SetWindow = 117,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_LIFETIMES")]
    SetLifetimes = 118,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_MODEL_KIND")]
    SetModelKind = 119,
    /// <summary>
    /// JSON uses the attribute string FLIM_METHOD_SET_DT_RANGE exactly, not the C# name SetDtRange,
    /// so the two must not be edited independently.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_DT_RANGE")]
    SetDtRange = 120,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_RESPONSE")]
    SetResponse = 121,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_RESPONSE_FLOOR")]
    SetResponseFloor = 122,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_REFERENCE")]
    SetReference = 123,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_REFERENCE_FREE")]
    SetReferenceFree = 124,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SELECT_FRAME")]
    SelectFrame = 125,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SPLIT_FRAMES")]
    SplitFrames = 126,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_FRAMES")]
    SetFrames = 127,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_WHOLE_RECORDING")]
    WholeRecording = 128,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_RENAME_FRAME")]
    RenameFrame = 129,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_MOVE_FRAME")]
    MoveFrame = 130,
    /// <summary>
    /// The region codes 131 to 136 sit together; inserting a member among them would shift every
    /// later code and so change its wire value.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_ADD_REGION")]
    AddRegion = 131,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_RESHAPE_REGION")]
    ReshapeRegion = 132,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_RENAME_REGION")]
    RenameRegion = 133,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_REMOVE_REGION")]
    RemoveRegion = 134,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SELECT_REGION")]
    SelectRegion = 135,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_COPY_REGIONS")]
    CopyRegions = 136,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_LOCATE")]
    Locate = 137,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_FIT")]
    Fit = 138,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_FIND_IRF")]
    FindIrf = 139,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_FIND_LIFETIMES")]
    FindLifetimes = 140,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_GUESS_DT_RANGE")]
    GuessDtRange = 141,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_EXPORT_ALL")]
    ExportAll = 142,
    /// <summary>
    /// Numbers follow declaration order rather than topic, so Stop at 143 falls between the two
    /// export codes, ExportAll at 142 and Export at 144.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_STOP")]
    Stop = 143,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_EXPORT")]
    Export = 144,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_RESULTS")]
    Results = 145,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_GET_ARRAY")]
    GetArray = 146,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_SPECTRUM")]
    SetSpectrum = 147,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_LIFETIMES_FROM_SPECTRUM")]
    LifetimesFromSpectrum = 148,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_PHASOR")]
    SetPhasor = 149,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_LIFETIMES_FROM_LINE")]
    LifetimesFromLine = 150,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_PHASOR_CURSORS")]
    SetPhasorCursors = 151,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_ADD_PHASOR_CURSOR")]
    AddPhasorCursor = 152,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_PHASOR_CURSOR")]
    SetPhasorCursor = 153,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_RENAME_PHASOR_CURSOR")]
    RenamePhasorCursor = 154,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_REMOVE_PHASOR_CURSOR")]
    RemovePhasorCursor = 155,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_REGION_FROM_PHASOR_CURSOR")]
    RegionFromPhasorCursor = 156,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_CUT_FRAME")]
    CutFrame = 157,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_ADD_FRAME")]
    AddFrame = 158,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_REMOVE_FRAME")]
    RemoveFrame = 159,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_DUPLICATE_FRAME")]
    DuplicateFrame = 160,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_CONTRAST")]
    SetContrast = 161,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_AMPLITUDES")]
    SetAmplitudes = 162,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_AMPLITUDE_WINDOW")]
    SetAmplitudeWindow = 163,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_ENHANCE_BRIGHTNESS")]
    SetEnhanceBrightness = 164,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_ENHANCE_LIFETIME")]
    SetEnhanceLifetime = 165,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_MAP_PHOTONS")]
    SetMapPhotons = 166,
    /// <summary>
    /// Undo and Redo are ordinary codes, 167 and 168, with no separate numeric range.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_UNDO")]
    Undo = 167,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_REDO")]
    Redo = 168,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_BACKGROUND")]
    SetBackground = 169,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_SHIFT")]
    SetShift = 170,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_SET_OWN_MODEL")]
    SetOwnModel = 171,
    /// <summary>
    /// ApplyModelToAll at 172 is the highest code, so the named values are 0 and 100 through 172,
    /// 74 members in all.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_METHOD_APPLY_MODEL_TO_ALL")]
    ApplyModelToAll = 172,
}
