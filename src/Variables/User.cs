/*
 * Holds an operator's code, name, type, handling institution and department as strings in one
 * value struct.
 */
namespace DordaVik.Variables
{
    public struct User
    {
        // 人员编码
        public string ID;

        // 人员姓名
        public string name;

        // 人员类型
        public string type;

        // 经办机构编码
        public string officeID;

        // 经办机构名
        public string officeName;

        // 科室编码
        public string deptID;

        // 科室名
        public string deptName;
    }
}
