using MySqlConnector;

namespace Alvolio.Services;

/// <summary>
/// 비닐하우스 마스터 서버(hname, hsan, gs) 연결 문자열. JalteTor 와 ERP 가 함께 쓴다.
/// calriren.ini [HOUSE-DB] DB=ver,host,db,user,password,port — 없으면 [DATABASE] DB 값을 쓴다.
/// 필드 해석은 CalrirenDB.Init 과 같다 (user/password 가 없으면 기본 계정, port 기본 3306).
/// </summary>
public static class HouseMasterDb
{
    public static string ConnectionString
    {
        get
        {
            var value = CalrirenIni.Get("HOUSE-DB", "DB", "");
            if (string.IsNullOrWhiteSpace(value)) value = CalrirenIni.Get("DATABASE", "DB", "51,localhost,erp");
            var f = value.Split(',').Select(x => x.Trim()).ToArray();
            var defaultAcc = Calriren.FromBase64("dQBzAGUAcgAsAHAAYQBzAHMA").Split(',');
            return new MySqlConnectionStringBuilder
            {
                Server = f.Length > 1 ? f[1] : "localhost",
                Database = f.Length > 2 ? f[2] : "erp",
                UserID = f.Length > 3 ? f[3] : defaultAcc[0],
                Password = f.Length > 4 ? f[4] : defaultAcc[1],
                Port = f.Length > 5 && uint.TryParse(f[5], out var port) ? port : 3306,
                CharacterSet = "utf8",
                AllowPublicKeyRetrieval = false,
                SslMode = MySqlSslMode.Preferred,
            }.ConnectionString;
        }
    }
}
