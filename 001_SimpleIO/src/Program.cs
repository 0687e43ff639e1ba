/*
 * Runs one fixed sequence against the device library. It sets the client language, lists USB nodes
 * that match a PID/VID list, and lists COM ports. It then opens one device from a scenario string
 * through the shared session, selects channel 0, reads all measurement values into a byte buffer
 * and prints them as structures, and saves a captured waveform to a CSV file. Each call's integer
 * result goes through OutputResult, and only a failed open stops the run early.
 */
using System;
using uci;
using uci.Model.mea;

namespace SimpleIO
{
    class Program
    {
        /// <summary>
        /// Shared by Main and OutputResult, which asks it for the last error text when a result is
        /// an error.
        /// </summary>
        private static Session _com = new Session(true);

        static void Main(string[] args)
        {
            //设置客户端语言
            UCIInterop.SetAttribute(UCIInterop.InvalidSession, "lang:zh-Hans;", null, 0);

            //UCI查询USB设备
            //构建需要查询的USB设备PID、VID列表，建议可以将VID、PID预先配置在配置文件中
            string uciDevicesPIDVID = "USB:0x1234&0x5345,0x7777&0x5345,0x0834&0x5656,0x5537&0x4348";
            //UCI查询返回格式严格要求末尾必须以“;”终止，以便UCI可以区分字符串的边界
            uciDevicesPIDVID += ";";
            uci.Node[] nodes = new uci.Node[10];
            //调用QueryNodesX导出函数查询指定PID、VID的USB设备；其中参数timeout建议不要小于2000ms
            int r = UCIInterop.QueryNodesX(uciDevicesPIDVID, nodes, nodes.Length, 2000);
            // r is the number of nodes found, and nodes.Length was passed as the capacity, so only
            // the first r entries are printed.
            if (r > 0)
            {
                Console.WriteLine("查询到的满足条件的USB设备数量:{0}", r);
                for (int i = 0; i < r; i++)
                    Console.WriteLine("[{0}]\t:\t{1}", i, nodes[i].UCIAddr);
            }
            else
            {
                // Unlike the COM port branch below, a zero count is not singled out here and goes
                // to OutputResult.
                OutputResult(r, "查询设备");
            }

            //UCI查询COM口设备
            COMPort[] ports = new COMPort[10];
            r = UCIInterop.QueryCOMPort(ports, ports.Length);
            if (r > 0)
            {
                Console.WriteLine("Ports:{0}", r);
                for (int i = 0; i < r; i++)
                    Console.WriteLine("{0} - COM{1} : {2}", i, ports[i].Port, ports[i].FriendlyName);
            }
            else
            {
                if (r == 0)
                    Console.WriteLine("未查询到任何串口设备");
                else
                    OutputResult(r, "查询串口设备");
            }

            //UCI自动查询并打开设备，线索部分，仍然可以指明设备PID、VID（如果线索部分没有设备PID、VID则后面参数uciDevicesPIDVID的值无效）
            string scenarios = "[C:DSO][D:DSO-E][T:USB][PID:0x5537][VID:0x4348][EI:0x82][EO:0x2][CFG:1][I:0][addr:0]";
            r = _com.Open(scenarios, 3000);
            // Only the open result can end the run; later failures are printed and the remaining
            // steps still execute.
            if (OutputResult(r, "打开设备") == false)
                return;

            ///发送通道选择命令
            r = _com.Write("CH:0@sel;", 1000);
            OutputResult(r, "写参数");

            byte[] Buff = new byte[400];

            ///读取所有测量参数
            r = _com.Read("mea:all?;", Buff, 1000);
            if (OutputResult(r, "读参数测量"))
            {
                //解析参数
                MeaValue[] mv = new MeaValue[50];
                // Converts the raw reply in Buff into 50 measurement structures before they are
                // printed.
                Utility.ByteArrayToStructArray(Buff, ref mv, 50);
                ParseParamsMeasure(mv);
            }

            RFileParams rfp = new RFileParams { CMDString = "capture wave:.csv@CH:0@DT:vol;", FilePath = "waveform.csv", TimeOut = 2000 };
            r = _com.ReadToFile(ref rfp);
            OutputResult(r, "读波形文件");
        }


        /// <summary>
        /// 输出结果信息
        /// </summary>
        private static bool OutputResult(int r, string msg)
        {
            string strHead = "[" + msg + "]";
            if (Session.Error(r))
            {
                strHead += string.Format("失败，错误码：{0}，错误信息：{1}", r, _com.GetLastError());
            }
            else
            {
                strHead += "成功！";
            }
            Console.WriteLine(strHead);
            // The returned flag uses r >= 0, separately from the Session.Error check that picks
            // the message.
            return r >= 0;
        }

        private static string GetUnitScaleName(uci.Model.unit.Scale s)
        {
            // None yields an empty string, so the printed value gets no scale prefix.
            if (s == uci.Model.unit.Scale.None)//表示无标度
                return string.Empty;
            return s.ToString();
        }

        private static void ParseParamsMeasure(uci.Model.mea.MeaValue[] m)
        {
            for (int j = 0; j < m.Length; j++)
            {
                // Index j is cast to MeaParam to label each entry, so array position is taken as
                // the parameter identity.
                Console.WriteLine("{0}:IsExist={1},IsValid={2}, Value={3}, Unit(Type={4},Scale={5}) --> {6}{7}{8}"
                    , (uci.Model.mea.MeaParam)j
                    , m[j].IsExist
                    , m[j].IsValid
                    , m[j].Value
                    , m[j].Unit.Type
                    , m[j].Unit.Scale 
                    , m[j].Value
                    , GetUnitScaleName((uci.Model.unit.Scale)m[j].Unit.Scale) 
                    , uci.UCIInterop.GetUnitTypeName((char)m[j].Unit.Type)
                    );
            }
        }
    }
}
