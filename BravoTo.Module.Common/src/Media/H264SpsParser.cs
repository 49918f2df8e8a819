using System;
using System.Collections.Generic;
using System.Reflection;

namespace BravoTo.Module.Common.Media
{
    /// <summary>
    /// Reads width, height and frame rate from Annex B H.264 sequence parameter sets; not
    /// thread-safe, since bit position is instance state.
    /// </summary>
    public class H264SpsParser
    {
        private const int NAL_UNIT_TYPE_SPS = 7;

        struct NalUnit
        {
            public int Start { get; set; }
            public int Length { get; set; }
        }

        /// <summary>
        /// Bit cursor and buffer length shared by the Read helpers; reset for each SPS.
        /// </summary>
        int _currentBit = 0;
        int _length = 0;

        /// <summary>
        /// Outputs zero if no SPS is found; with several SPS units, the last one wins.
        /// </summary>
        public void GetResolution(Span<byte> videoFrame, out int width, out int height, out float fps)
        {
            width = 0;
            height = 0;
            fps = 0;
            // To parse the SPS, we need to parase the spsPayload as below:

            // seq_parameter_set_rbsp( ) {
            //     seq_parameter_set_data( )
            //         rbsp_trailing_bits( )
            // }

            // and we read the seq_parameter_set_data( ) 
            // seq_parameter_set_data( ) {
            //          profile_idc u(8)
            //          constraint_set0_flag u(1)
            //          constraint_set1_flag u(1)
            //          constraint_set2_flag u(1)
            //          constraint_set3_flag u(1)
            //          constraint_set4_flag u(1)
            //          constraint_set5_flag u(1)
            //          reserved_zero_2bits /* equal to 0 */ u(2)
            //          level_idc u(8)
            //          seq_parameter_set_id ue(v)
            //          if( profile_idc = = 100 | | profile_idc = = 110 | |
            //      profile_idc = = 122 | | profile_idc = = 244 | | profile_idc = = 44 | |
            //      profile_idc = = 83 | | profile_idc = = 86 | | profile_idc = = 118 ) {
            //              chroma_format_idc ue(v)
            //              if( chroma_format_idc = = 3 )
            //                  separate_colour_plane_flag u(1)
            //              bit_depth_luma_minus8 ue(v)
            //              bit_depth_chroma_minus8 ue(v)
            //              qpprime_y_zero_transform_bypass_flag u(1)
            //              seq_scaling_matrix_present_flag u(1)
            //              if( seq_scaling_matrix_present_flag )
            //                  for( i = 0; i < ( ( chroma_format_idc != 3 ) ? 8 : 12 ); i++ ) {
            //                      seq_scaling_list_present_flag[ i ] u(1)
            //                      if( seq_scaling_list_present_flag[ i ] )
            //                          if( i < 6 )
            //                              scaling_list( ScalingList4x4[ i ], 16, UseDefaultScalingMatrix4x4Flag[ i ] )
            //                          else
            //                              scaling_list( ScalingList8x8[ i − 6 ], 64, UseDefaultScalingMatrix8x8Flag[ i − 6 ] )
            //                  }
            //          }
            //          log2_max_frame_num_minus4 ue(v)
            //          pic_order_cnt_type ue(v)
            //          if( pic_order_cnt_type = = 0 )
            //              log2_max_pic_order_cnt_lsb_minus4 ue(v)
            //          else if( pic_order_cnt_type = = 1 ) {
            //              delta_pic_order_always_zero_flag u(1)
            //              offset_for_non_ref_pic se(v)
            //                  offset_for_top_to_bottom_field se(v)
            //              num_ref_frames_in_pic_order_cnt_cycle ue(v)
            //                  for( i = 0; i < num_ref_frames_in_pic_order_cnt_cycle; i++ )
            //                      offset_for_ref_frame[ i ] se(v)
            //          }
            //          max_num_ref_frames ue(v)
            //              gaps_in_frame_num_value_allowed_flag u(1)
            //                  pic_width_in_mbs_minus1 ue(v)
            //          pic_height_in_map_units_minus1 ue(v)
            //          frame_mbs_only_flag u(1)
            //          if( !frame_mbs_only_flag )
            //              mb_adaptive_frame_field_flag u(1)
            //          direct_8x8_inference_flag u(1)
            //          frame_cropping_flag u(1)
            //          if( frame_cropping_flag ) {
            //              frame_crop_left_offset ue(v)
            //                  frame_crop_right_offset ue(v)
            //                  frame_crop_top_offset ue(v)
            //                  frame_crop_bottom_offset ue(v)
            //          }
            // vui_parameters_present_flag u(1)
            //          if( vui_parameters_present_flag )
            //              vui_parameters( )
            // }


            foreach (var unitRange in GetNalUnits(videoFrame))
            {
                // Units start after the start code, so byte 0 is the NAL header.
                var nalUnit = videoFrame.Slice(unitRange.Start, unitRange.Length);

                if (IsSPS(nalUnit))
                {
                    ParseNalSps(RemoveEmulationPrevention(nalUnit), out width, out height, out fps);
                }
            }
        }

        /// <summary>
        /// Splits on 00 00 01 and 00 00 00 01 start codes. Emulation-prevention bytes are left in
        /// place; the caller removes them before parsing.
        /// </summary>
        private IList<NalUnit> GetNalUnits(Span<byte> accessUnit)
        { 
            var result = new List<NalUnit>();
            int begLen = 0;
            int lastStart = 0;

            for (int i = 0; i < accessUnit.Length; i++)
            {
                if (accessUnit[i] == 0)
                {
                    // Bcoz of we don't know the type of the NAL unit, we simply assume
                    // the number of zero byte is the size of [0x00] [0x00] 0x00 0x01] + [0x01] at the beginning
                    begLen++;
                }
                else if (accessUnit[i] == 0x01 && begLen >= 2)
                {
                    // When we find the pattern [0x00?] [0x00] 0x00 0x01] + [0x01]
                    int curStart = i + 1;
                    // Skips empty units between adjacent start codes and the data before the first
                    // start code.
                    if ((curStart - lastStart) > 4)
                    {
                        // Three zeros before 01 means a four-byte start code, otherwise three; the
                        // start code is cut from the previous unit.
                        int length = curStart - (begLen == 2 ? 3 : 4) - lastStart;

                        result.Add(new NalUnit()
                        {
                            Start = lastStart,
                            Length = length
                        });

                    }
                    // The next unit begins right after the 01 byte.
                    lastStart = curStart;
                }
                else
                    begLen = 0;
            }

            // Take care of the last NAL unit
            if (lastStart < accessUnit.Length)
            {
                // Bytes after the last start code form the final unit; with no start code at all,
                // the whole buffer becomes one unit.
                result.Add(new NalUnit()
                {
                    Start = lastStart,
                    Length = accessUnit.Length - lastStart
                });
            }

            return result;
        }

        private byte[] RemoveEmulationPrevention(Span<byte> nal)
        {
            var result = new List<byte>(nal.Length);
            int zeros = 0;
            for (int i = 0; i < nal.Length; i++)
            {
                if (zeros >= 2 && nal[i] == 0x03)
                {
                    zeros = 0;
                    continue;
                }
                zeros = nal[i] == 0 ? zeros + 1 : 0;
                result.Add(nal[i]);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads fields in bitstream order; every read must match the syntax, or all later fields
        /// shift.
        /// </summary>
        private void ParseNalSps(Span<byte> buf, out int width, out int height, out float fps)
        {
            fps = 0;
            _length = buf.Length;
            _currentBit = 0;

            // NAL header: forbidden_zero_bit, nal_ref_idc, then a 5-bit type.
            ReadBit(buf);
            ReadBits(buf, 2);

            var nalUnitType = ReadBits(buf, 5);

            if (nalUnitType != NAL_UNIT_TYPE_SPS)
            {
                // -1 here is rejected by the caller's positive check.
                width = -1;
                height = -1;
                return;
            }

            int frame_crop_left_offset = 0;
            int frame_crop_right_offset = 0;
            int frame_crop_top_offset = 0;
            int frame_crop_bottom_offset = 0;

            int profile_idc = ReadBits(buf, 8);
            // Skip
            ReadBit(buf); // constrain_set0_flag
            ReadBit(buf); // constrain_set1_flag
            ReadBit(buf); // constrain_set2_flag
            ReadBit(buf); // constrain_set3_flag
            ReadBit(buf); // constrain_set4_flag
            ReadBit(buf); // constrain_set5_flag
            ReadBits(buf, 2); // reserved_zero_2bits

            ReadBits(buf, 8); // level_idc
            ReadExponentialGolombCode(buf); // seq_parameter_set_id


            // Only these high profiles carry chroma format, bit depth and scaling matrix fields.
            if ((profile_idc == 100 || profile_idc == 110 ||
                        profile_idc == 122 || profile_idc == 244 ||
                        profile_idc == 44 || profile_idc == 83 ||
                        profile_idc == 86 || profile_idc == 118))
            {
                int chroma_format_idc = ReadExponentialGolombCode(buf); // chroma_format_idc
                if (chroma_format_idc == 3)
                    ReadBit(buf); // residual_colour_transform_flag

                ReadExponentialGolombCode(buf); // bit_depth_luma_minus8
                ReadExponentialGolombCode(buf); // bit_depth_chroma_minus8
                ReadBit(buf); // qpprime_y_zero_transform_bypass_flag

                // scaling_matrix
                int seq_scaling_matrix_present_flag = ReadBit(buf);

                if (seq_scaling_matrix_present_flag == 1)
                {
                    // Always 8 lists; with chroma_format_idc 3 the syntax has 12, so later fields
                    // would be misread.
                    for (int k = 0; k < 8; k++)
                    {
                        int seq_scaling_list_present_flag = ReadBit(buf);
                        if (seq_scaling_list_present_flag == 1)
                        {
                            // The first six lists are 4x4 (16 entries), the rest 8x8 (64).
                            int sizeOfScalingList = k < 6 ? 16 : 64;

                            long lastScale = 8;
                            long nextScale = 8;
                            for (int q = 0; q < sizeOfScalingList; q++)
                            {
                                // Once nextScale hits 0 the rest of the list repeats lastScale and
                                // no more deltas are read.
                                if (nextScale != 0)
                                {
                                    long deltaScale = ReadSE(buf); // delta_scale
                                    // Adding 256 keeps the modulo non-negative, e.g. 8 + (-10) +
                                    // 256 = 254.
                                    nextScale = (lastScale + deltaScale + 256) % 256;
                                }
                                lastScale = (nextScale == 0) ? lastScale : nextScale;
                            }
                        }
                    }
                }
            }

            ReadExponentialGolombCode(buf); // log2_max_frame_num_minus4
            int pic_order_cnt_type = ReadExponentialGolombCode(buf);

            if (pic_order_cnt_type == 0)
            {
                ReadExponentialGolombCode(buf); // log2_max_pic_order_cnt_lsb_minus4
            }
            else
            {
                // Type 2 has no extra fields.
                if (pic_order_cnt_type == 1) // pic_order_cnt_type == 1
                {
                    ReadBit(buf); // delta_pic_order_always_zero_flag
                    ReadSE(buf); // offset_for_non_ref_pic
                    ReadSE(buf); // offset_for_top_to_bottom_field
                    int num_ref_frames_in_pic_order_cnt_cycle = ReadExponentialGolombCode(buf);
                    // The loop count comes from the stream, so corrupt data can cause many reads
                    // that just return past the end.
                    for (int i = 0; i < num_ref_frames_in_pic_order_cnt_cycle; i++)
                        ReadSE(buf); // offset_for_ref_frame			
                }
            }

            ReadExponentialGolombCode(buf); // max_num_ref_frames
            ReadBit(buf); // gaps_in_frame_num_value_allowed_flag

            int pic_width_in_mbs_minus1 = ReadExponentialGolombCode(buf),
                pic_height_in_map_units_minus1 = ReadExponentialGolombCode(buf);
            int frame_mbs_only_flag = ReadBit(buf);
            if (frame_mbs_only_flag == 0) // frame_mbs_only_flag
                ReadBit(buf); // mb_adaptive_frame_field_flag

            ReadBit(buf); // direct_8x8_inference_flag
            if (ReadBit(buf) == 1) // frame_cropping_flag
            {
                frame_crop_left_offset = ReadExponentialGolombCode(buf);
                frame_crop_right_offset = ReadExponentialGolombCode(buf);
                frame_crop_top_offset = ReadExponentialGolombCode(buf);
                frame_crop_bottom_offset = ReadExponentialGolombCode(buf);
            }

            int vui_parameters_present_flag = ReadBit(buf);
            if (vui_parameters_present_flag == 1) // vui_paramters_present_flag
            {
                if (ReadBit(buf) == 1) // aspect_ratio_info_present_flag
                {
                    // 255 is Extended_SAR, followed by explicit 16-bit width and height.
                    if (ReadBits(buf, 8) == 255) // aspect_ratio_idc
                    {
                        /* sar_width = */
                        ReadBits(buf, 16);
                        /* sar_height = */
                        ReadBits(buf, 16);
                    }
                }

                if (ReadBit(buf) == 1) // overscan_info_present_flag
                    ReadBit(buf); // overscan_appropriate_flag

                if (ReadBit(buf) == 1) // video_signal_type_present_flag
                {
                    ReadBits(buf, 3); // video_format
                    ReadBit(buf); // video_full_range_flag
                    if (ReadBit(buf) == 1) // colour_description_present_flag
                    {
                        ReadBits(buf, 8); // colour_primaries
                        ReadBits(buf, 8); // transfer_characteristics
                        ReadBits(buf, 8); // matrix_coefficients
                    }
                }

                if (ReadBit(buf) == 1) // chroma_loc_info_present_flag
                {
                    ReadExponentialGolombCode(buf); // chroma_sample_loc_type_top_field
                    ReadExponentialGolombCode(buf); // chroma_sample_loc_type_bottom_field
                }

                if (ReadBit(buf) == 1) // timing_info_present_flag
                {
                    // Values with the top bit set come out negative, since ReadBits returns int.
                    var num_units_in_tick = ReadBits(buf, 32);
                    var time_scale = ReadBits(buf, 32);

                    // Two ticks per frame, so the rate is time_scale over twice num_units_in_tick,
                    // e.g. 60000/1001/2 gives 29.97. A zero num_units_in_tick gives infinity.
                    fps = (float)time_scale / num_units_in_tick / 2;
                    ReadBit(buf); // fixed_frame_rate_flag
                }
            }

            // Macroblocks are 16 pixels; cropping is counted in 2-pixel units, matching 4:2:0
            // chroma. E.g. 120 macroblocks minus crop 0 gives 1920.
            width = ((pic_width_in_mbs_minus1 + 1) * 16) - (frame_crop_left_offset * 2) - (frame_crop_right_offset * 2);
            // Without frame_mbs_only, map units are field pairs, so height and the vertical crop
            // unit double. E.g. 68 units, crop bottom 4: 68*16-8 = 1080.
            height = ((2 - frame_mbs_only_flag) * (pic_height_in_map_units_minus1 + 1) * 16) - (frame_crop_top_offset * 2 * (2 - frame_mbs_only_flag)) - (frame_crop_bottom_offset * 2 * (2 - frame_mbs_only_flag));
        }

        /// <summary>
        /// Reads MSB first. Past the end it returns -1 instead of throwing, so reads past the end
        /// give garbage values rather than an exception.
        /// </summary>
        int ReadBit(Span<byte> buf)
        {
            if (_currentBit >= (_length * 8))
            {
                return -1;
            }

            int byteOffset = _currentBit / 8;
            int bitOffset = _currentBit % 8 + 1;
            _currentBit++; // switch to next bit

            int currentByte = buf[byteOffset];
            int shift = 8 - bitOffset;
            int result = (currentByte >> shift) & 1;
            return result;
        }

        int ReadBits(Span<byte> buf, int n)
        {
            int r = 0;
            for (int i = 0; i < n; i++)
            {
                // A -1 from past-end shifts to all ones, so truncated fields come out as wrong
                // values.
                r |= (ReadBit(buf) << (n - i - 1));
            }
            return r;
        }

        /// <summary>
        /// Unsigned Exp-Golomb: count leading zeros, then read that many bits. E.g. 00111 gives 3 +
        /// 3 = 6. Leading zeros are capped at 32.
        /// </summary>
        int ReadExponentialGolombCode(Span<byte> buf)
        {
            int r = 0;
            int i = 0;

            while ((ReadBit(buf) == 0) && (i < 32))
            {
                ++i;
            }

            r = ReadBits(buf, i);
            r += (1 << i) - 1;

            return r;
        }

        //se(v) readers:
        //se(v): signed integer Exp - Golomb - coded syntax element with the left bit first.

        int ReadSE(Span<byte> buf)
        {
            int r = ReadExponentialGolombCode(buf);
            if ((r & 0x01) != 0)
            {
                // Odd codes map to positive values, even codes to zero or negative: 1 to 1, 2 to
                // -1, 3 to 2.
                r = (r + 1) / 2;
            }
            else
            {
                r = -(r / 2);
            }
            return r;
        }

        private bool IsSPS(Span<byte> arr)
        {
            return GetNalUnitType(arr) == NAL_UNIT_TYPE_SPS;
        }

        private int GetNalUnitType(Span<byte> nalUnit)
        {
            // The low five bits of the NAL header are the unit type; an empty unit would throw
            // here.
            return nalUnit[0] & 0x1F; ;
        }
    }
}
