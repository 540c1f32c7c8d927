#!/usr/bin/env bash
# Builds, starts the D365 F&O stand-in with records.json, runs the example as the configurator does when it saves
# the line of configuration.xml (order, quote or failed), then prints what the stand-in holds and where the EPS went.
# Usage: example/run.sh [order|quote|failed]
set -euo pipefail
cd "$(dirname "$0")"
mode=${1:-order}
dotnet build Example.csproj -nologo -v q
bash ../stubs/D365/start.sh records.json
out=bin/Debug/net48
rm -f "$out"/Images*
(cd "$out" && mono Example.exe ../../../configuration.xml "$mode" 2> diag.log)
for entity in BillOfMaterialsVersions RouteVersions TargetLineDetails TargetSubLines ReleasedProductVariants \
    SalesLineMaterialCutLists AGNEcoResProductAttributes AGNSalesConfigurators \
    SalesOrderLineDocumentAttachments AGNSalesQuotationLineDocumentAttachments; do
  echo "== $entity"
  curl -s "https://localhost:${D365_PORT:-8443}/data/$entity" | python3 -c 'import json,sys; [print(json.dumps(r)) for r in json.load(sys.stdin)["value"]]'
done
echo "== EPS files in $(pwd)/$out (the host's log: $out/diag.log)"
ls -l "$out" | grep '\.eps' || echo "none"
