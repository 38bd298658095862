# Stand-in for Windows sign-in: an MIT Kerberos KDC on loopback for the realm AIS.LOCAL, with the service's
# user "ais" and the principals of the SQL Server stand-in, MSSQLSvc/localhost (port 1433) and
# MSSQLSvc/localhost:14330. Source this file: it makes the realm once, starts krb5kdc when it is not
# running, takes a ticket for ais and exports the KRB5_* variables.
export KRB5_CONFIG=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/kerberos/krb5.conf
export KRB5_KDC_PROFILE=${KRB5_CONFIG%krb5.conf}kdc.conf KRB5CCNAME=FILE:/tmp/ais-kdc/ccache
if [ ! -f /tmp/ais-kdc/principal ]; then
    mkdir -p /tmp/ais-kdc
    kdb5_util create -s -r AIS.LOCAL -P stand-in > /dev/null
    kadmin.local -q "addprinc -pw ais ais" > /dev/null 2>&1
    for spn in MSSQLSvc/localhost MSSQLSvc/localhost:14330; do kadmin.local -q "addprinc -randkey $spn" > /dev/null 2>&1; done
fi
kill -0 "$(cat /tmp/ais-kdc/kdc.pid 2> /dev/null)" 2> /dev/null || krb5kdc -P /tmp/ais-kdc/kdc.pid
echo ais | kinit ais > /dev/null
