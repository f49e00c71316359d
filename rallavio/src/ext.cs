using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace rallavio
{
    /// <summary>
    /// Общие расширения: словари, байтовые буферы, хэши, сокеты, описания ошибок.
    /// </summary>
    public static class ext
    {
        /// <summary>Значение по ключу или default_, если ключа нет.</summary>
        public static V tryGetValue<K, V>(this IDictionary<K, V> dic_, K key_, V default_ = default(V))
        {
            V value;
            return dic_.TryGetValue(key_, out value) ? value : default_;
        }

        /// <summary>a_ + b_; null считается пустым массивом.</summary>
        public static byte[] append(this byte[] a_, byte[] b_)
        {
            return a_.append(b_, b_ == null ? 0 : b_.Length);
        }

        /// <summary>a_ + первые nCount_ байт buf_.</summary>
        public static byte[] append(this byte[] a_, byte[] buf_, int nCount_)
        {
            return a_.ringAppend(buf_, 0, nCount_);
        }

        /// <summary>a_, удлинённый на nCount_ нулевых байт.</summary>
        public static byte[] append(this byte[] a_, int nCount_)
        {
            return a_.append(new byte[nCount_]);
        }

        /// <summary>Копия хвоста массива, начиная с nStart_.</summary>
        public static byte[] mid(this byte[] a_, int nStart_)
        {
            return a_.mid(nStart_, a_.Length - nStart_);
        }

        /// <summary>Копия nCount_ байт, начиная с nStart_.</summary>
        public static byte[] mid(this byte[] a_, int nStart_, int nCount_)
        {
            var arbt = new byte[nCount_];
            Buffer.BlockCopy(a_, nStart_, arbt, 0, nCount_);
            return arbt;
        }

        /// <summary>Индекс первого btValue_ в массиве или -1.</summary>
        public static int indexOf(this byte[] a_, byte btValue_)
        {
            return a_ == null ? -1 : Array.IndexOf(a_, btValue_);
        }

        /// <summary>Индекс первого btValue_ в [nStart_, nStart_ + nCount_) или -1.</summary>
        public static int indexOf(this byte[] a_, byte btValue_, int nStart_, int nCount_)
        {
            return Array.IndexOf(a_, btValue_, nStart_, nCount_);
        }

        /// <summary>Необработанный остаток буфера (с nConsumed_) + первые nCount_ байт chunk_.</summary>
        public static byte[] ringAppend(this byte[] buf_, byte[] chunk_, int nConsumed_, int nCount_)
        {
            int nRest = buf_ == null ? 0 : buf_.Length - nConsumed_;
            var arbt = new byte[nRest + nCount_];
            if (nRest > 0) Buffer.BlockCopy(buf_, nConsumed_, arbt, 0, nRest);
            if (nCount_ > 0) Buffer.BlockCopy(chunk_, 0, arbt, nRest, nCount_);
            return arbt;
        }

        /// <summary>Хэш, зависящий от порядка: nHash_ * 31 + хэш obj_.</summary>
        public static int addHash(this int nHash_, object obj_)
        {
            return unchecked(nHash_ * 31 + (obj_ == null ? 0 : obj_.GetHashCode()));
        }

        public static long addHash(this long nHash_, object obj_)
        {
            return unchecked(nHash_ * 31 + (obj_ == null ? 0 : obj_.GetHashCode()));
        }

        public static bool isNullOrEmpty<T>(this T[] a_)
        {
            return a_ == null || a_.Length == 0;
        }

        /// <summary>Включает keep-alive (время до первой проверки и интервал, мс); 0 выключает.</summary>
        public static void setTcpKeepAlive(this Socket socket_, uint uTime_, uint uInterval_)
        {
            bool bOn = uTime_ != 0 && uInterval_ != 0;
            socket_.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, bOn);
            if (!bOn) return;
            var arbt = new byte[12];
            BitConverter.GetBytes(1u).CopyTo(arbt, 0);
            BitConverter.GetBytes(uTime_).CopyTo(arbt, 4);
            BitConverter.GetBytes(uInterval_).CopyTo(arbt, 8);
            try { socket_.IOControl(IOControlCode.KeepAliveValues, arbt, null); }
            catch (Exception) { } // не везде поддерживается: остаётся системный интервал
        }

        public static string getDescription(ResultCode code_)
        {
            return code_.findDescription();
        }

        /// <summary>Сообщения исключения и всех вложенных, через " -> ".</summary>
        public static string getDescription(this Exception exc_)
        {
            var sb = new StringBuilder();
            for (var e = exc_; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" -> ");
                sb.AppendFormat("{0}: {1}", e.GetType().Name, e.Message);
            }
            return sb.ToString();
        }

        /// <summary>Стабильный хэш строки (SHA-1 от UTF-8, hex): одинаков при каждом запуске.</summary>
        public static string hash(string s_)
        {
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s_ ?? "")).Select(b => b.ToString("X2")));
        }

        /// <summary>Значение атрибута, приведённое к типу default_; нет атрибута или пустой - default_.</summary>
        public static T attrValue<T>(XElement xml_, XName attr_, T default_)
        {
            var xattr = xml_?.Attribute(attr_);
            return (xattr == null || string.IsNullOrEmpty(xattr.Value))
                ? default_
                : (T)Convert.ChangeType(xattr.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
