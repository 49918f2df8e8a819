/*
 * Names the numeric H.264 NAL unit type codes from 0 to 21, so a raw type value read from a stream
 * can be compared with, or cast to, a readable member.
 */
namespace BravoTo.Module.NDI.Models
{
    public enum H264NALUType
    {
        NON_VLC_UNSPECIFIED = 0,
        VLC_CODE_SLICE_OF_NON_IDR_PICTURE = 1,
        VLC_CODE_SLICE_DATA_PARTITION_A = 2,
        VLC_CODE_SLICE_DATA_PARTITION_B = 3,
        VLC_CODE_SLICE_DATA_PARTITION_C = 4,
        VLC_CODE_SLICE_OF_IDR_PICTURE = 5,
        NON_VLC_SUPPLEMENTAL_ENHANCEMENT_INFORMATION = 6,
        NON_VLC_SEQUENCE_PARAMETER_SET = 7,
        NON_VLC_PICTURE_PARAMETER_SET = 8,
        NON_VLC_ACCESS_UNIT_DELIMITER = 9,
        NON_VLC_END_OF_SEQUENCE = 10,
        NON_VLC_END_OF_STREAM = 11,
        NON_VLC_FILLER_DATA = 12,
        NON_VLC_SEQUENCE_PARAMETER_SET_EXTENSION = 13,
        NON_VLC_PREFIX_NAL_UNIT = 14,
        NON_VLC_SUBSET_SEQUENCE_PARAMETER_SET = 15,
        NON_VLC_DEPTH_PARAMETER_SET = 16,
        /// <summary>
        /// Values 17 and 18 have no member here, so casting either one gives an enum value with no
        /// name.
        /// </summary>
        NON_VLC_CODED_SLICE_OF_AUXILIARY_CODE_PICTURE_WITHOUT_PARTITIONING = 19,
        NON_VLC_CODED_SLICE_EXTENSION = 20,
        NON_VLC_CODEC_SLICE_EXTENSION_FOR_DEPTH_VIEW_COMPONENTS = 21
    }
}
