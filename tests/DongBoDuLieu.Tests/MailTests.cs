/*
 * Checks that a row which fails to sync produces one mail, and that the mail carries the subject,
 * the foreign-key error text and the failing SQL. The test seeds central with a voucher line whose
 * parent voucher the branch lacks and queues that line in SynInfo. It then runs one
 * central-to-branch pass through the Harness. Finally it decodes every mail file in the folder
 * with Decode and checks the single one that names the branch database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DongBoDuLieu.Tests
{
    public class MailTests
    {
        // Subject (RFC 2047 "Q") and body (base64 where not plain ASCII) of a mail file as Mono's SmtpClient sends them.
        static string Decode(string mail)
        {
            // Only the first encoded word is read; if the subject doesn't match, Groups[1] is
            // empty and the decoded subject is empty too.
            string q = Regex.Match(mail, @"Subject: =\?utf-8\?Q\?(.*?)\?=").Groups[1].Value;
            List<byte> subject = new List<byte>();
            for (int i = 0; i < q.Length; i++)
            {
                // "=XX" becomes one byte from two hex digits, and i += 2 plus the loop's i++ skip
                // all three characters. For example, "=C3=A1" adds bytes C3 and A1, which only
                // form one character when decoded together as UTF-8 below, so bytes are gathered
                // before decoding.
                if (q[i] == '=') { subject.Add(Convert.ToByte(q.Substring(i + 1, 2), 16)); i += 2; }
                else subject.Add((byte)(q[i] == '_' ? ' ' : q[i]));
            }
            // The body starts after the first blank line, which ends the headers; with no blank
            // line IndexOf gives -1 and the body is taken from index 3.
            string body = mail.Substring(mail.IndexOf("\r\n\r\n") + 4);
            if (mail.Contains("Content-Transfer-Encoding: base64"))
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "")));
            return Encoding.UTF8.GetString(subject.ToArray()) + "\n" + body;
        }

        [Fact]
        public void FailedRowIsMailedWithCaptionErrorAndSql()
        {
            // The mail sender must write into this same folder for the test to find the mail;
            // DONGBO_TEST_MAIL overrides the default path.
            string folder = Environment.GetEnvironmentVariable("DONGBO_TEST_MAIL") ?? "/tmp/dongbo-test-mail";
            using (Harness h = new Harness())
            {
                // ChungTu 8 is not at the branch: inserting its voucher line breaks the foreign key.
                Harness.Sql(h.Central, "INSERT INTO ChungTu (ChungTuID, So) VALUES (8, N'PX0008')");
                Harness.Sql(h.Central, "INSERT INTO KhoanMucChungTu (KhoanMucChungTuID, ChungTuID) VALUES (3, 8)");
                // Positional values: SynInfoID 1, store 2 (the branch), table name, record 3 and a
                // change type.
                Harness.Sql(h.Central, "INSERT INTO SynInfo VALUES (1, 2, N'KhoanMucChungTu', 3, 1)");
                h.Start(ChieuDongBo.TrungTamDenTram);

                // Single needs exactly one mail naming this branch database, so a missing or
                // duplicate mail fails the test, and mails for other databases in the folder are
                // ignored.
                string mail = Directory.GetFiles(folder).Select(f => Decode(File.ReadAllText(f))).Single(m => m.Contains(h.Branch));
                Assert.StartsWith("Lỗi đồng bộ\n", mail);
                Assert.Contains("Lỗi khóa ngoại", mail);
                Assert.Contains("SQL2: INSERT INTO [KhoanMucChungTu]", mail);
                // The failed entry is left in SynInfo rather than removed.
                Assert.Equal(1, Harness.Count(h.Central, "SynInfo"));
            }
        }
    }
}
