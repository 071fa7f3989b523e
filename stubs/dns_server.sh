#!/usr/bin/env bash
# Stand-in for the proxy zone's authoritative name server: dnsmasq (Debian's dnsmasq-base) answers
# for the zone mimetor.test on 127.0.0.1:53 (the NAME_SERVER setting), from a hosts file, with a
# TTL of a few seconds. The SOA names "localhost" as the primary name server, which the system
# resolver turns into 127.0.0.1. Names outside the zone are refused. SIGHUP re-reads the hosts file.
#     dns_server.sh HOSTS_FILE [TTL_SECONDS]
exec dnsmasq --keep-in-foreground --port=53 --listen-address=127.0.0.1 --bind-interfaces \
    --no-resolv --no-hosts --addn-hosts="$1" --auth-zone=mimetor.test --auth-server=localhost,127.0.0.1 \
    --auth-ttl="${2:-5}" --log-queries --log-facility=-
