// Replacement for the cloud-image service (data-collection system and institution front end) that
// src/Business/CloudImageService.cs posts to: {infno, msgid, infver, inf_time, fixmedins_code, key,
// rcd_num, input}. It checks key and fixmedins_code against data/keys.json ("cloudImage"), refuses a
// repeated msgid, stores the record and answers {infcode: 0, err_msg, Output}.
using System.Text.Json.Nodes;

namespace StubServers
{
    public static class CloudImageServer
    {
        public static void Map(WebApplication app)
        {
            Store.Exec("CREATE TABLE IF NOT EXISTS cloudimage_record (id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT, infno TEXT, msgid TEXT UNIQUE, fixmedins_code TEXT, rcd_num INTEGER, input TEXT, created TEXT)");
            app.MapPost("/cloudimage/collect/elecmedrcd", (HttpRequest r) => Handle(r, "/collect/elecmedrcd"));
            app.MapPost("/cloudimage/api/{name}", (HttpRequest r, string name) => Handle(r, "/api/" + name));
        }

        private static async Task<IResult> Handle(HttpRequest request, string path)
        {
            JsonObject req;
            try { req = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).AsObject(); }
            catch (Exception ex) { return Fail("报文不是有效JSON：" + ex.Message); }
            var keys = JsonNode.Parse(Store.ReadData("keys.json"))["cloudImage"];
            string infno = (string)req["infno"] ?? "", msgid = (string)req["msgid"] ?? "", code = (string)req["fixmedins_code"] ?? "";
            if ((string)req["key"] != (string)keys["apikey"]) return Fail("接口密钥(key)无效");
            if (code != (string)keys["fixmedinsCode"]) return Fail("定点医药机构编号(fixmedins_code)未登记：" + code);
            if (infno == "" || msgid == "") return Fail("infno、msgid不能为空");
            if (req["rcd_num"] is not JsonValue v || !v.TryGetValue(out int rcdNum)) return Fail("rcd_num必须为整数");
            if (Store.Query("SELECT id FROM cloudimage_record WHERE msgid = $m", ("$m", msgid)).Count > 0) return Fail("报文ID重复：" + msgid);
            Store.Exec("INSERT INTO cloudimage_record (path, infno, msgid, fixmedins_code, rcd_num, input, created) VALUES ($p, $i, $m, $c, $n, $in, $t)",
                ("$p", path), ("$i", infno), ("$m", msgid), ("$c", code), ("$n", rcdNum), ("$in", req["input"]?.ToJsonString() ?? ""), ("$t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            var stored = Store.Query("SELECT id, (SELECT SUM(rcd_num) FROM cloudimage_record WHERE infno = $i AND fixmedins_code = $c) AS total FROM cloudimage_record WHERE msgid = $m",
                ("$i", infno), ("$c", code), ("$m", msgid))[0];
            var output = new JsonObject
            {
                ["infno"] = infno,
                ["msgid"] = msgid,
                ["rcd_num"] = rcdNum,
                ["rcd_id"] = Convert.ToInt64(stored["id"]),
                ["sum_rcd_num"] = Convert.ToInt64(stored["total"]),
            };
            return Results.Text(new JsonObject { ["infcode"] = 0, ["err_msg"] = "", ["Output"] = output }.ToJsonString(), "application/json");
        }

        private static IResult Fail(string msg) =>
            Results.Text(new JsonObject { ["infcode"] = -1, ["err_msg"] = msg }.ToJsonString(), "application/json");
    }
}
