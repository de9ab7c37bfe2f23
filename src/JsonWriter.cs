/*
 * Builds JSON text in an in-memory StringBuilder from a sequence of Write calls, and ToString
 * returns all text written so far. Each array or object gets a WriterContext on gContextStack
 * whose count decides whether a comma goes before the next element. WritePropertyName flags the
 * context so the value after the colon gets no comma. Callers must pair each Start with its End
 * and put WritePropertyName before each object member, since the code tracks only comma placement.
 * Writing through the public gWriter directly bypasses that tracking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DriverDownloader
{
    public class JsonWriter
    {
        /// <summary>
        /// 写入器
        /// </summary>
        public TextWriter gWriter { get; private set; }

        /// <summary>
        /// gContext is the context of the innermost open array or object, pushed onto gContextStack
        /// by the Start methods; the constructor pushes a root context for top-level values.
        /// </summary>
        private WriterContext gContext;

        private Stack<WriterContext> gContextStack = new Stack<WriterContext>();
        
        /// <summary>
        /// 缓存
        /// </summary>
        private StringBuilder gWriterBuffer;

        public JsonWriter()
        {
            gWriterBuffer = new StringBuilder();
            gWriter = new StringWriter(gWriterBuffer);
            gContext = new WriterContext();
            gContextStack.Push(gContext);
        }

        /// <summary>
        /// toString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return gWriterBuffer.ToString();
        }

        /// <summary>
        /// 写入bool
        /// </summary>
        /// <param name="boolean"></param>
        public void Write(bool boolean)
        {
            AddSeparator(true);
            gWriter.Write(boolean ? "true" : "false");
            gContext.gIsTargetValue = false;
        }
        
        /// <summary>
        /// 写入number
        /// </summary>
        /// <param name="number"></param>
        public void Write(double number)
        {
            AddSeparator(true);
            
            string str = Convert.ToString(number, NumberFormatInfo.InvariantInfo);
            gWriter.Write(str);
            // ".0" is appended when the invariant text has neither '.' nor 'E', so 3 becomes "3.0"
            // and JsonReader reads it back as a Double. 1E+20 is left unchanged.
            if (!str.Contains(".") && !str.Contains("E"))
            {
                gWriter.Write(".0");
            }

            gContext.gIsTargetValue = false;
        }
        
        /// <summary>
        /// 写入number
        /// </summary>
        /// <param name="number"></param>
        public void Write(int number)
        {
            AddSeparator(true);
            gWriter.Write(Convert.ToString(number, NumberFormatInfo.InvariantInfo));
            gContext.gIsTargetValue = false;
        }
        
        /// <summary>
        /// 写入number
        /// </summary>
        /// <param name="number"></param>
        public void Write(long number)
        {
            AddSeparator(true);
            gWriter.Write(Convert.ToString(number, NumberFormatInfo.InvariantInfo));
            gContext.gIsTargetValue = false;
        }

        /// <summary>
        /// 写入str
        /// </summary>
        /// <param name="str"></param>
        public void Write(string str)
        {
            AddSeparator(true);
            if (str == null)
            {
                gWriter.Write("null");
            }
            else
            {
                AddStr(str);
            }

            gContext.gIsTargetValue = false;
        }
        
        /// <summary>
        /// 写入array开始
        /// </summary>
        public void WriteArrayStart()
        {
            AddSeparator(true);
            gWriter.Write("[");
            
            // The new context starts with a zero count and no pending property, so the first
            // element inside it gets no comma.
            gContext =  new WriterContext();
            gContextStack.Push(gContext);
        }

        /// <summary>
        /// 写入array结束
        /// </summary>
        public void WriteArrayEnd()
        {
            AddSeparator(false);
            gContextStack.Pop();
            if (gContextStack.Count > 1)
            {
                gContext = gContextStack.Peek();
                // Clearing the parent's flag matters when this array was a property value.
                // WriteArrayStart left the flag set, and without this step the next property name
                // would get no comma.
                gContext.gIsTargetValue = false;
            }
            gWriter.Write("]");
        }
        
        /// <summary>
        /// 写入对象起始
        /// </summary>
        public void WriteObjectStart()
        {
            AddSeparator(true);
            gWriter.Write("{");
            
            gContext = new WriterContext();
            gContextStack.Push(gContext);
        }

        /// <summary>
        /// 写入对象结束
        /// </summary>
        public void WriteObjectEnd()
        {
            AddSeparator(false);
            gContextStack.Pop();
            if (gContextStack.Count > 1)
            {
                gContext = gContextStack.Peek();
                gContext.gIsTargetValue = false;
            }
            gWriter.Write("}");
        }

        /// <summary>
        /// 写入属性
        /// </summary>
        /// <param name="propertyName"></param>
        public void WritePropertyName(string propertyName)
        {
            // The name counts as an element of the object, so every name after the first gets a
            // leading comma.
            AddSeparator(true);
            AddStr(propertyName);
            gWriter.Write(':');

            // The value that follows the colon must not get a comma, and AddSeparator skips it.
            gContext.gIsTargetValue = true;
        }

        /// <summary>
        /// 计数，加逗号
        /// </summary>
        private void AddSeparator(bool addComma = true)
        {
            // The value right after a property name neither counts nor takes a comma. In
            // {"a":1,"b":2}, "a" makes the count 1, the 1 is skipped, "b" makes it 2 and gets the
            // comma, and the closing call raises it to 3 without a comma.
            if (gContext.gIsTargetValue)
            {
                return;
            }
            
            gContext.gCount++;
            if (addComma && gContext.gCount > 1)
            {
                gWriter.Write(',');
            }
        }
        
        /// <summary>
        /// 增加字符串
        /// </summary>
        /// <param name="source"></param>
        private void AddStr(string source)
        {
            gWriter.Write('"');
            foreach (var c in source)
            {
                switch (c)
                {
                    case '\n':
                        gWriter.Write("\\n");
                        continue;
                    case '\r':
                        gWriter.Write("\\r");
                        continue;
                    case '\t':
                        gWriter.Write("\\t");
                        continue;
                    case '"':
                    case '\\':
                        gWriter.Write('\\');
                        gWriter.Write(c);
                        continue;
                    case '\f':
                        gWriter.Write("\\f");
                        continue;
                    case '\b':
                        gWriter.Write("\\b");
                        continue;
                }

                if (c >= 32 && c <= 126)
                {
                    gWriter.Write(c);
                }
                else
                {
                    gWriter.Write("\\u");
                    gWriter.Write(ToHex(c));
                }
            }
            
            gWriter.Write('"');
        }
        
        /// <summary>
        /// 转换为16进制
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private char[] ToHex(int source)
        {
            // Fills the four digits from the right, taking the low nibble each time, in uppercase.
            // For 0xE9 the digits 9, E, 0, 0 land in positions 3 to 0 and read "00E9". Only the
            // low 16 bits reach the output, which covers any char.
            char[] chs = new char[4];
            var b = 0;
            for (int i = 0; i < 4; i++)
            {
                b = source % 16;
                if (b < 10)
                {
                    chs[3 - i] = (char) ('0' + b);
                }
                else
                {
                    chs[3 - i] = (char) ('A' + (b - 10));
                }

                source >>= 4;
            }

            return chs;
        }

        /// <summary>
        /// One context per nesting level. gCount counts names, values and the closing call at that
        /// level and decides the comma. gIsTargetValue is set between a property name and its
        /// value.
        /// </summary>
        internal class WriterContext
        {
            /// <summary>
            /// 当前位置
            /// </summary>
            public int gCount;
            
            /// <summary>
            /// 是否输出value
            /// </summary>
            public bool gIsTargetValue;
        }
    }
}
