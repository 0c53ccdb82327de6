# Stand-in for an installed Zalnotor panel: builds its psacommon.dll and backup utility under a panel root,
# writes the panel's registry values and starts its database (MariaDB on 127.0.0.1:3307).
# Source it, again as often as needed: . stubs/Zalnotor/start.sh
ZALNOTOR_STUB=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
ZALNOTOR_ROOT=$ZALNOTOR_STUB/panel
# MONO_IOMAP maps the code's Windows paths; Mono looks for psacommon's dependencies beside the path
# it was loaded as (admin\bin\psacommon.dll, the panel root), so MONO_PATH names their folder
export MONO_IOMAP=all MONO_REGISTRY_PATH=$ZALNOTOR_ROOT/registry MONO_PATH=$ZALNOTOR_ROOT/admin/bin
dotnet build -nologo -v q "$ZALNOTOR_STUB/psacommon" -o "$ZALNOTOR_ROOT/admin/bin"
dotnet build -nologo -v q "$ZALNOTOR_STUB/psabackup" -o "$ZALNOTOR_ROOT/bin"

key="$MONO_REGISTRY_PATH/LocalMachine/software/zalnotor/psa config/config"
mkdir -p "$key" "$ZALNOTOR_ROOT/mysql"
cat > "$key/values.xml" <<VALUES
<values>
<value name="PRODUCT_ROOT_D" type="string">$ZALNOTOR_ROOT</value>
<value name="PRODUCT_VERSION" type="string">11.5.30</value>
<value name="DB_CONNECTION" type="string">Server=127.0.0.1;Port=3307;User ID=root;Database=psa</value>
</values>
VALUES

db="--no-defaults --user=root --datadir=$ZALNOTOR_ROOT/mysql/data --socket=$ZALNOTOR_ROOT/mysql/socket"
if ! mysqladmin -h127.0.0.1 -P3307 -uroot ping >/dev/null 2>&1; then
    [ -d "$ZALNOTOR_ROOT/mysql/data" ] || mysql_install_db $db --auth-root-authentication-method=normal >/dev/null
    /usr/sbin/mariadbd $db --bind-address=127.0.0.1 --port=3307 --lower_case_table_names=1 >"$ZALNOTOR_ROOT/mysql/log" 2>&1 &
    for i in $(seq 30); do
        mysqladmin -h127.0.0.1 -P3307 -uroot ping >/dev/null 2>&1 && break
        sleep 1
    done
fi
mysql -h127.0.0.1 -P3307 -uroot < "$ZALNOTOR_STUB/psa.sql"
