/*
 * Sample modes for Trigno RF sensors, grouped as test modes, EMG modes with G and DPS ranges,
 * numbered orientation modes, and multiplexed and bandwidth test modes. Values are implicit, so
 * None is 0 and each member is one above the one before; EMG_ACC_2G, for example, is 3.
 */
namespace SolmeLix.Utils
{
    public enum RfSampleConfigurations
    {
        None,
        //Testing Mode-----------------
        Trigno2509_SELFTEST_DISABLE,
        Trigno2509_SELFTEST_ENABLE,
        //-----------------------------
        //DEFAULT MODES----------------
        EMG_ACC_2G,
        EMG_ACC_4G,
        EMG_ACC_8G,
        EMG_ACC_16G,
        /// <summary>
        /// From here the EMG_IM modes list every G range, 2G to 16G, for each DPS range in turn:
        /// 250, 500, 1000, then 2000.
        /// </summary>
        EMG_IM_2G_250DPS,
        EMG_IM_4G_250DPS,
        EMG_IM_8G_250DPS, 
        EMG_IM_16G_250DPS,
        EMG_IM_2G_500DPS,
        EMG_IM_4G_500DPS,
        EMG_IM_8G_500DPS, 
        EMG_IM_16G_500DPS,
        EMG_IM_2G_1000DPS,
        EMG_IM_4G_1000DPS,
        EMG_IM_8G_1000DPS, 
        EMG_IM_16G_1000DPS,
        EMG_IM_2G_2000DPS,
        EMG_IM_4G_2000DPS,
        EMG_IM_8G_2000DPS, 
        EMG_IM_16G_2000DPS,
        EMG_IM_SELFTEST,
        EMG_IM_OFFSET,
        //-----------------------------
        //NEW ORIENTATION A.K.A BOXCOX-MINMAX---
        EMG_IM_ORIENTATION_1,
        EMG_IM_ORIENTATION_5,
        EMG_IM_ORIENTATION_15,
        EMG_IM_ORIENTATION_30,
        EMG_IM_ORIENTATION_51,
        EMG_IM_ORIENTATION_56,
        EMG_IM_ORIENTATION_60,
        EMG_IM_ORIENTATION_102,
        EMG_IM_ORIENTATION_112,
        EMG_IM_ORIENTATION_225,
        //-----------------------------
        //MULTIPLEXED MODES----------------
        SINGLE_BANDWIDTH_TEST,
        DOUBLE_BANDWIDTH_TEST,
        TRIPLE_BANDWIDTH_TEST,
        QUADRUPLE_BANDWIDTH_TEST,
        MULTIPLEX_1CH_2SIG,
        MULTIPLEX_2CH_4SIG,
        MULTIPLEX_3CH_2SIG,
        MULTIPLEX_4CH_4SIG,
        MULTIPLEX_4CH_4SIG_MAX,
        MEAN_4SIG_DIFF,
        RMS_4SIG_DIFF,
        RMS_16SIG_500
        //---------------------------------
    }
}
